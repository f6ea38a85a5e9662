/*
 * Converts a binary FIT activity recording into a GPX 1.1 track. Convert buffers the whole stream,
 * checks the file header, then walks the records one by one. Definition records register a field
 * layout under a local type number in a dictionary, and later data records are decoded against
 * that layout. The most recent full timestamp is shared across calls so that compressed-timestamp
 * records can be resolved from it. Decoded record messages become track points, which are
 * filtered, sorted by time and serialised by BuildGpxDocument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalneTro.Helpers
{
	public static class FitToGpxConverter
	{
		/// <summary>
		/// One field entry from a definition message: the field number, its byte length in each
		/// data message, and the base type byte that selects how it is decoded.
		/// </summary>
		private sealed class FieldDef
		{
			public byte Num;
			public byte Size;
			public byte BaseType;
		}

		/// <summary>
		/// Layout registered for a local message type; every data message of that type is read
		/// field by field in this order and byte order.
		/// </summary>
		private sealed class MesgDef
		{
			public ushort GlobalMesgNum;
			public bool BigEndian;
			public List<FieldDef> Fields;
			public List<FieldDef> DevFields; // developer fields - just skipped
		}

		/// <summary>
		/// The MinValue and NaN defaults mark a time or position that was never decoded, and
		/// Convert later drops points that still hold them.
		/// </summary>
		private sealed class TrackPoint
		{
			public DateTime Time = DateTime.MinValue;
			public double Lat = double.NaN;
			public double Lon = double.NaN;
			public double? Elevation;
			public byte? HeartRate;
			public byte? Cadence;
			public float? Speed; // metres per second
		}

		// FIT timestamps count seconds from this UTC moment, not Unix epoch 1970
		private static readonly DateTime FitEpoch = new(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

		// FIT "Record" message global number per spec
		private const int MSG_RECORD = 20;

		private const string GpxNs = "http://www.topografix.com/GPX/1/1";
		private const string GpxTpxNs = "http://www.garmin.com/xmlschemas/TrackPointExtension/v1";

		/// <summary>
		/// Expected byte size for each base type. A field whose declared size differs, such as an
		/// array or a multi-byte string, decodes to no value, but its bytes are still skipped.
		/// </summary>
		private static readonly Dictionary<byte, int> BaseTypeSize = new()
		{
			{ 0,   1 }, { 1,   1 }, { 2,   1 },
			{ 131, 2 }, { 132, 2 }, { 133, 4 }, { 134, 4 },
			{ 7,   1 }, { 136, 4 }, { 137, 8 }, { 10,  1 }, { 139, 2 }, { 140, 4 }, { 13,  1 },
			{ 142, 8 }, { 143, 8 }, { 144, 8 }
		};

		/// <summary>
		/// Reads a .fit file from <paramref name="fitStream"/> and writes a GPX 1.1 XML document
		/// to <paramref name="gpxOutputStream"/>. Only record messages with a timestamp and both lat/lon are
		/// included, so the output is safe to feed into the GPX parser unchanged.
		/// </summary>
		public static void Convert(Stream fitStream, Stream gpxOutputStream, string creatorName = "JalneTro")
		{
			// The whole input is copied into an array so that the parser can index by absolute
			// position; a non-seekable stream works as well.
			byte[] data;
			using (var ms = new MemoryStream())
			{
				fitStream.CopyTo(ms);
				data = ms.ToArray();
			}

			if (data.Length < 12)
				throw new InvalidDataException("File too short to be a FIT file");

			byte headerSize = data[0];
			if (headerSize != 12 && headerSize != 14)
				throw new InvalidDataException($"Unexpected FIT header size: {headerSize}");

			string signature = System.Text.Encoding.ASCII.GetString(data, 8, 4);
			if (signature != ".FIT")
				throw new InvalidDataException("Missing '.FIT' signature - not a FIT file");

			// Little-endian length of the record area at bytes 4–7. Parsing stops at dataEnd, so
			// any bytes after the records are never read.
			uint dataSize = (uint)(data[4] | (data[5] << 8) | (data[6] << 16) | (data[7] << 24));
			int dataEnd = headerSize + (int)dataSize;
			if (dataEnd > data.Length)
				throw new InvalidDataException("File is truncated - declared data size exceeds file length");

			// Keyed by local type number; a later definition with the same number replaces the
			// earlier one for all data that follows.
			var localDefs = new Dictionary<byte, MesgDef>();
			var points = new List<TrackPoint>();
			// Updated by every data message that has field 253, whatever its message type, so
			// compressed offsets build on the latest full timestamp seen.
			uint lastTimestamp = 0; // carried across compressed-timestamp messages
			bool haveTimestamp = false;

			int pos = headerSize;
			while (pos < dataEnd)
			{
				byte header = data[pos++];

				// Bit 7 set marks a compressed-timestamp header, which is always a data message,
				// never a definition.
				if ((header & 0x80) != 0)
				{
					// Compressed-timestamp data message: 2-bit local type + 5-bit time offset
					byte localType = (byte)((header >> 5) & 0x03);
					byte timeOffset = (byte)(header & 0x1F);

					uint? compressedTimestamp = null;
					if (haveTimestamp)
					{
						// The 5-bit offset replaces the low bits of the last timestamp and rolls
						// over by 32 when it is smaller. For example, last = 1000 gives low bits 8
						// and hi 992, so offset 12 gives 1004 and offset 5 gives 992 + 5 + 32 =
						// 1029.
						uint hi = lastTimestamp & 0xFFFFFFE0;
						lastTimestamp = timeOffset >= (lastTimestamp & 0x1F)
							? hi + timeOffset
							: hi + timeOffset + 0x20;
						compressedTimestamp = lastTimestamp;
					}

					ParseDataMessage(data, ref pos, localType, localDefs, points, compressedTimestamp, ref lastTimestamp, ref haveTimestamp);
				}
				else
				{
					// Normal header: bit 6 selects a definition, bit 5 flags developer fields, and
					// the low 4 bits give the local type.
					bool isDefinition = (header & 0x40) != 0;
					byte localType = (byte)(header & 0x0F);

					if (isDefinition)
					{
						bool hasDevFields = (header & 0x20) != 0;
						ParseDefinitionMessage(data, ref pos, localType, hasDevFields, localDefs);
					}
					else
					{
						ParseDataMessage(data, ref pos, localType, localDefs, points,
							null, ref lastTimestamp, ref haveTimestamp);
					}
				}
			}

			// OrderBy is a stable sort, so points that share a second keep their file order.
			var validPoints = points
				.Where(p => p.Time != DateTime.MinValue && !double.IsNaN(p.Lat) && !double.IsNaN(p.Lon))
				.OrderBy(p => p.Time)
				.ToList();

			if (validPoints.Count == 0)
				throw new InvalidDataException("No GPS-tagged records with valid timestamps found in FIT file");

			// Uses the earliest point's time, which is UTC because every point time is built from
			// the UTC FitEpoch.
			string trackName = "Activity " + validPoints[0].Time.ToString("yyyy-MM-dd HH:mm");
			var gpxDoc = BuildGpxDocument(validPoints, trackName, creatorName);
			gpxDoc.Save(gpxOutputStream);
		}

		/// <summary>
		/// Reads a reserved byte, an architecture byte, a 2-byte global message number in that byte
		/// order, the field count, and 3 bytes per field. Developer field entries follow only when
		/// the header flagged them.
		/// </summary>
		private static void ParseDefinitionMessage(byte[] data, ref int pos, byte localType, bool hasDevFields, Dictionary<byte, MesgDef> localDefs)
		{
			pos++; // reserved
			byte arch = data[pos++]; // 0 = little-endian, nonzero = big-endian
			bool bigEndian = arch != 0;

			ushort globalMesgNum = bigEndian
				? (ushort)((data[pos] << 8) | data[pos + 1])
				: (ushort)(data[pos] | (data[pos + 1] << 8));
			pos += 2;

			byte fieldCount = data[pos++];
			var fields = new List<FieldDef>(fieldCount);
			for (int i = 0; i < fieldCount; i++)
			{
				fields.Add(new FieldDef { Num = data[pos], Size = data[pos + 1], BaseType = data[pos + 2] });
				pos += 3;
			}

			var devFields = new List<FieldDef>();
			if (hasDevFields)
			{
				byte devFieldCount = data[pos++];
				for (int i = 0; i < devFieldCount; i++)
				{
					// field num (1 byte) + size (1 byte) + developer data index (1 byte)
					// We skip the entire dev field during data parsing, so we never
					// need devFields contents for anything except advancing pos.
					devFields.Add(new FieldDef { Size = data[pos + 1] });
					pos += 3;
				}
			}

			// Only the layout is stored; pos is left at the first byte of the next record header.
			localDefs[localType] = new MesgDef
			{
				GlobalMesgNum = globalMesgNum,
				BigEndian = bigEndian,
				Fields = fields,
				DevFields = devFields,
			};
		}

		/// <summary>
		/// Consumes exactly the bytes that the stored layout declares, even when nothing is kept,
		/// so that pos stays aligned for the next header. A local type with no prior definition
		/// throws.
		/// </summary>
		private static void ParseDataMessage(
			byte[] data, ref int pos,
			byte localType,
			Dictionary<byte, MesgDef> localDefs,
			List<TrackPoint> points,
			uint? compressedTimestamp,
			ref uint lastTimestamp,
			ref bool haveTimestamp)
		{
			if (!localDefs.TryGetValue(localType, out var def))
				throw new InvalidDataException($"Data message references undefined local message type {localType} - file may be corrupted");

			// Non-record messages are still read through to advance pos and pick up timestamps,
			// but they produce no point.
			TrackPoint? tp = def.GlobalMesgNum == MSG_RECORD ? new TrackPoint() : null;

			foreach (var field in def.Fields)
			{
				long? value = ReadScalarValue(data, pos, field.Size, field.BaseType, def.BigEndian);
				pos += field.Size;

				if (field.Num == 253 && value.HasValue) // timestamp
				{
					lastTimestamp = (uint)value.Value;
					haveTimestamp = true;
				}

				if (tp != null && value.HasValue)
				{
					switch (field.Num)
					{
						case 253: tp.Time = FitEpoch.AddSeconds(value.Value); break;
						// FIT positions are in semicircles; see SemicirclesToDegrees.
						case 0: tp.Lat = SemicirclesToDegrees((int)value.Value); break;
						case 1: tp.Lon = SemicirclesToDegrees((int)value.Value); break;
						// Scale 5 with an offset of 500 m: raw 3000 gives 3000 / 5 − 500 = 100 m.
						// Field 78, if it comes later in the layout, overwrites this value.
						case 2: tp.Elevation = value.Value / 5.0 - 500.0; break; // enhanced altitude handled at field 78
						case 3: tp.HeartRate = (byte)value.Value; break;
						case 4: tp.Cadence = (byte)value.Value; break;
						// Raw speed is in mm/s: raw 5000 gives 5.0 m/s.
						case 6: tp.Speed = (float)(value.Value / 1000.0); break;
						case 73: tp.Speed = (float)(value.Value / 1000.0); break; // enhanced speed (mm/s)
						case 78: tp.Elevation = value.Value / 5.0 - 500.0; break; // enhanced altitude (m)
					}
				}
			}

			// Developer field values are never decoded; only their sizes from the definition are
			// used, to step over them.
			foreach (var field in def.DevFields)
			{
				pos += field.Size;
			}

			if (tp != null)
			{
				// An explicit field 253 in the message takes precedence over the compressed header
				// time.
				if (tp.Time == DateTime.MinValue && compressedTimestamp.HasValue)
					tp.Time = FitEpoch.AddSeconds(compressedTimestamp.Value);
				points.Add(tp);
			}
		}

		/// <summary>
		/// Returns null for unsupported types, size mismatches and the FIT "invalid" value of each
		/// type, which is its maximum value (0x7F for SInt8). Callers treat null as an absent
		/// field.
		/// </summary>
		private static long? ReadScalarValue(byte[] data, int pos, byte size, byte baseType, bool bigEndian)
		{
			if (!BaseTypeSize.TryGetValue(baseType, out int expected) || size != expected)
				return null;

			switch (baseType)
			{
				case 0: // Enum
				case 2: // UInt8
					{
						byte v = data[pos];
						return v == 0xFF ? (long?)null : v;
					}
				case 1: // SInt8
					{
						sbyte v = (sbyte)data[pos];
						return v == (sbyte)0x7F ? (long?)null : v;
					}
				case 131: // SInt16
					{
						short v = ReadInt16(data, pos, bigEndian);
						return v == short.MaxValue ? (long?)null : v;
					}
				case 132: // UInt16
					{
						ushort v = ReadUInt16(data, pos, bigEndian);
						return v == ushort.MaxValue ? (long?)null : v;
					}
				case 133: // SInt32
					{
						int v = ReadInt32(data, pos, bigEndian);
						return v == int.MaxValue ? (long?)null : v;
					}
				case 134: // UInt32
					{
						uint v = ReadUInt32(data, pos, bigEndian);
						return v == uint.MaxValue ? (long?)null : v;
					}
				default:
					return null; // strings, floats, byte arrays - skipped by size, no value
			}
		}

		/// <summary>
		/// Byte order follows the architecture byte of the message's definition.
		/// </summary>
		private static short ReadInt16(byte[] d, int p, bool be) =>
			be ? (short)((d[p] << 8) | d[p + 1]) : (short)(d[p] | (d[p + 1] << 8));

		private static ushort ReadUInt16(byte[] d, int p, bool be) =>
			be ? (ushort)((d[p] << 8) | d[p + 1]) : (ushort)(d[p] | (d[p + 1] << 8));

		private static int ReadInt32(byte[] d, int p, bool be) =>
			be ? ((d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3])
			   : (d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24));

		/// <summary>
		/// The bit pattern is reinterpreted, so 0xFFFFFFFF becomes uint.MaxValue and is then
		/// treated as invalid.
		/// </summary>
		private static uint ReadUInt32(byte[] d, int p, bool be) => (uint)ReadInt32(d, p, be);

		/// <summary>
		/// 2^31 semicircles equal 180°, so 1073741824 gives 90.0.
		/// </summary>
		private static double SemicirclesToDegrees(int semicircles) =>
			semicircles * (180.0 / Math.Pow(2, 31));

		/// <summary>
		/// UTC ISO-8601 form with milliseconds and a trailing Z.
		/// </summary>
		private static string ToGpxTimeString(DateTime utcTime) =>
			utcTime.ToString(@"yyyy-MM-ddTHH\:mm\:ss.fffZ", CultureInfo.InvariantCulture);

		/// <summary>
		/// Expects a non-empty list sorted by time, because points[0] supplies the metadata time.
		/// </summary>
		private static XDocument BuildGpxDocument(List<TrackPoint> points, string trackName, string creator)
		{
			XNamespace gpx = GpxNs;
			XNamespace gpxtpx = GpxTpxNs;

			// Deferred Select; it is enumerated when passed to the trkseg element below.
			var trkpts = points.Select(p =>
			{
				var trkpt = new XElement(gpx + "trkpt",
					new XAttribute("lat", p.Lat.ToString("F7", CultureInfo.InvariantCulture)),
					new XAttribute("lon", p.Lon.ToString("F7", CultureInfo.InvariantCulture)));

				if (p.Elevation.HasValue)
					trkpt.Add(new XElement(gpx + "ele", p.Elevation.Value.ToString("F1", CultureInfo.InvariantCulture)));

				trkpt.Add(new XElement(gpx + "time", ToGpxTimeString(p.Time.ToUniversalTime())));

				// An extensions element is written only when at least one of heart rate, cadence
				// or speed is present, and it holds only those that are present.
				if (p.HeartRate.HasValue || p.Cadence.HasValue || p.Speed.HasValue)
				{
					var tpxExtensions = new List<XElement>();
					if (p.HeartRate.HasValue) tpxExtensions.Add(new XElement(gpxtpx + "hr", p.HeartRate.Value));
					if (p.Cadence.HasValue) tpxExtensions.Add(new XElement(gpxtpx + "cad", p.Cadence.Value));
					if (p.Speed.HasValue) tpxExtensions.Add(new XElement(gpxtpx + "speed", p.Speed.Value.ToString("F2", CultureInfo.InvariantCulture)));

					trkpt.Add(new XElement(gpx + "extensions",
						new XElement(gpxtpx + "TrackPointExtension", tpxExtensions)));
				}

				return trkpt;
			});

			return new XDocument(
				new XDeclaration("1.0", "UTF-8", null),
				new XElement(gpx + "gpx",
					new XAttribute("version", "1.1"),
					new XAttribute("creator", creator),
					new XAttribute(XNamespace.Xmlns + "gpxtpx", GpxTpxNs),
					new XElement(gpx + "metadata",
						new XElement(gpx + "name", trackName),
						new XElement(gpx + "time", ToGpxTimeString(points[0].Time.ToUniversalTime()))),
					new XElement(gpx + "trk",
						new XElement(gpx + "name", trackName),
						new XElement(gpx + "trkseg", trkpts))));
		}
	}
}
