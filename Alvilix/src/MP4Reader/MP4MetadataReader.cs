/*
 * Finds the GPMF metadata track of an MP4 by walking its box tree, reads each of that track's
 * samples from the file, and walks the GPMF entries inside them. GPS rows become KLV points in
 * Telemetry and gyroscope rows become yaw samples. Each row is timed by spreading a sample's rows
 * evenly over that sample's span on the track clock. ReadMotion then turns yaw into quarter-second
 * turn rates, or uses heading changes between GPS fixes when there is no gyroscope. Every read
 * starts by clearing both lists, so a reader can be read again.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Alvilix.MP4Reader;

/// <summary>
/// One quarter second of camera motion: the mean yaw rate in degrees per second, from the
/// gyroscope, or from the GPS heading when the camera wrote no gyroscope.
/// </summary>
public readonly record struct MotionReading(double Time, double? Turn);

/// <summary>
/// Reads the GPMF metadata track (handler 'meta', sample format 'gpmd') of an MP4: its GPS
/// samples (GPS5, GPS9) and gyroscope (GYRO), placed on the video's time line.
/// </summary>
public sealed class MP4MetadataReader
{
    /// <summary>
    /// GPS9 rows count days and seconds from this instant.
    /// </summary>
    private static readonly DateTime GpsEpoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly Stream stream;
    /// <summary>
    /// Yaw rate per row with its media time. ReadMotion multiplies it by 180 / π to get degrees per
    /// second.
    /// </summary>
    private readonly List<(double Time, double Yaw)> gyroscope = [];

    public MP4MetadataReader(Stream stream) => this.stream = stream;

    /// <summary>The GPS samples in file order; samples without a fix are left out.</summary>
    internal List<KLV> Telemetry { get; } = [];

    public void ProcessGPMFTelemetry() => Read(CancellationToken.None);

    public static List<KLV> ReadEmbeddedTelemetry(string videoPath)
    {
        // The file stays open only while it is read.
        using var stream = File.OpenRead(videoPath);
        var reader = new MP4MetadataReader(stream);
        reader.ProcessGPMFTelemetry();
        return reader.Telemetry;
    }

    /// <summary>2D speed in m/s against video seconds, up to the given duration.</summary>
    public static IReadOnlyList<(double Seconds, double Value)> ReadEmbeddedSpeedForSync(string path, double duration) =>
        [.. ReadEmbeddedTelemetry(path).Where(point => point.MediaTime <= duration)
            .Select(point => (point.MediaTime!.Value, point.GroundSpeed / 3.6))];

    /// <summary>One reading per quarter second of the first <paramref name="duration"/> seconds that has motion data.</summary>
    public IReadOnlyList<MotionReading> ReadMotion(double duration, CancellationToken cancellation)
    {
        // Reading fills both the gyroscope list and Telemetry. Yaw is turned from radians into
        // degrees per second.
        Read(cancellation);
        var rates = gyroscope.Select(sample => (sample.Time, Rate: sample.Yaw * 180 / Math.PI)).ToList();
        if (rates.Count == 0)
        {
            // Heading changes between moving fixes; below 5 km/h the heading is noise.
            var moving = Telemetry.Where(point => point.GroundSpeed >= 5).ToList();
            // Each turn needs three moving fixes: the heading from the first to the second and the
            // heading from the second to the third.
            for (var index = 2; index < moving.Count; index++)
            {
                var (before, previous, current) = (moving[index - 2], moving[index - 1], moving[index]);
                var seconds = current.MediaTime - previous.MediaTime;
                // A pair with no time between them, a missing time, or a fix that did not move is
                // skipped, because such a pair gives no heading.
                if (seconds is not > 0 || Same(before, previous) || Same(previous, current)) continue;
                // The difference is wrapped into -180 to 180. Headings 170 and -170 give (-340 +
                // 540) % 360 - 180 = 20, a 20 degree turn right rather than 340 left.
                var turn = (Heading(previous, current) - Heading(before, previous) + 540) % 360 - 180;
                rates.Add((current.MediaTime!.Value, turn / seconds.Value));
            }
        }
        // Readings outside 0 to duration are dropped and the rest are averaged per quarter second.
        // A rate at 1.3 s falls in group 5 and is reported at 1.25 s. Quarters without data give
        // no reading.
        return [.. rates.Where(rate => rate.Time >= 0 && rate.Time < duration)
            .GroupBy(rate => (int)(rate.Time * 4))
            .OrderBy(group => group.Key)
            .Select(group => new MotionReading(group.Key / 4.0, group.Average(rate => rate.Rate)))];
    }

    private static bool Same(KLV left, KLV right) => left.Lat == right.Lat && left.Lon == right.Lon;

    private static double Heading(KLV from, KLV to)
    {
        // This is the initial great-circle bearing between the points, in degrees from -180 to
        // 180, clockwise from north.
        var (fromLat, toLat) = (from.Lat * Math.PI / 180, to.Lat * Math.PI / 180);
        var deltaLon = (to.Lon - from.Lon) * Math.PI / 180;
        return Math.Atan2(Math.Sin(deltaLon) * Math.Cos(toLat),
            Math.Cos(fromLat) * Math.Sin(toLat) - Math.Sin(fromLat) * Math.Cos(toLat) * Math.Cos(deltaLon)) * 180 / Math.PI;
    }

    private void Read(CancellationToken cancellation)
    {
        // Both lists are cleared, so a second call replaces the results.
        Telemetry.Clear();
        gyroscope.Clear();
        var movie = ReadMovieBox();
        if (movie == null) return;
        foreach (var (start, duration, offset, size) in MetadataSamples(movie))
        {
            cancellation.ThrowIfCancellationRequested();
            var payload = new byte[size];
            stream.Position = offset;
            stream.ReadExactly(payload);
            // Each sample starts a new StreamState, so sticky values never carry over from one
            // sample to the next.
            Walk(payload, 0, payload.Length, start, duration, new StreamState());
        }
        // The first point read starts a GPS segment.
        if (Telemetry.Count > 0) Telemetry[0].StartsGpsSegment = true;
    }

    /// <summary>The top-level 'moov' box's content, or null when the file has none.</summary>
    private byte[] ReadMovieBox()
    {
        var header = new byte[16];
        long position = 0, length = stream.Length;
        // Top-level boxes are stepped through by their sizes until 'moov' is found.
        while (position + 8 <= length)
        {
            stream.Position = position;
            stream.ReadExactly(header, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var headerSize = 8;
            // A size of 1 means a 64-bit size follows the type. A size of 0 means the box runs to
            // the end of the file.
            if (size == 1)
            {
                stream.ReadExactly(header, 8, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                headerSize = 16;
            }
            else if (size == 0) size = length - position;
            // A size smaller than its header, or one reaching past the end, stops the search. A
            // damaged file therefore gives null.
            if (size < headerSize || size > length - position) return null;
            if (Encoding.ASCII.GetString(header, 4, 4) == "moov")
            {
                var movie = new byte[size - headerSize];
                stream.ReadExactly(movie);
                return movie;
            }
            position += size;
        }
        return null;
    }

    /// <summary>Start and length in seconds, file offset and size of each sample of the GPMF track.</summary>
    private static IEnumerable<(double Start, double Duration, long Offset, int Size)> MetadataSamples(byte[] movie)
    {
        // Every track is checked, but the yield break after the first match means only the first
        // 'meta'/'gpmd' track is read.
        foreach (var track in Children(movie, (0, movie.Length), "trak"))
        {
            var media = Child(movie, track, "mdia");
            var handler = Child(movie, media, "hdlr");
            var sampleTable = Child(movie, Child(movie, media, "minf"), "stbl");
            var table = Child(movie, sampleTable, "stsd");
            // In 'hdlr', version, flags and a reserved field come before the handler type at +8.
            // In 'stsd', version, flags, the entry count and the first entry's size come before
            // its format at +12.
            if (handler.End - handler.Start < 12 || Encoding.ASCII.GetString(movie, handler.Start + 8, 4) != "meta"
                || table.End - table.Start < 16 || Encoding.ASCII.GetString(movie, table.Start + 12, 4) != "gpmd")
                continue;
            var header = Child(movie, media, "mdhd");
            // Version 1 of 'mdhd' has 8-byte times, which moves the timescale from +12 to +20.
            var timescale = (double)UInt(movie, header.Start + (movie[header.Start] == 1 ? 20 : 12));
            var sizes = Child(movie, sampleTable, "stsz");
            // A nonzero fixed size applies to every sample. Zero means a table of per-sample sizes
            // starts at +12.
            var fixedSize = UInt(movie, sizes.Start + 4);
            var count = (int)UInt(movie, sizes.Start + 8);
            var chunks = Child(movie, sampleTable, "stco");
            // Child gives (0, 0) when there is no 'stco', and the 64-bit offsets in 'co64' are
            // used instead.
            var wide = chunks.End == 0;
            if (wide) chunks = Child(movie, sampleTable, "co64");
            var chunkOffsets = Enumerable.Range(0, (int)UInt(movie, chunks.Start + 4))
                .Select(index => wide
                    ? (long)BinaryPrimitives.ReadUInt64BigEndian(movie.AsSpan(chunks.Start + 8 + index * 8))
                    : UInt(movie, chunks.Start + 8 + index * 4)).ToArray();
            // Samples per chunk: each entry holds from its first chunk (1-based) up to the next entry's.
            var toChunk = Child(movie, sampleTable, "stsc");
            // Without 'stsc' every chunk holds one sample. Each entry is 12 bytes, of which the
            // first chunk and the samples per chunk are kept.
            var runs = toChunk.End == 0 ? [(1L, 1L)] : Enumerable.Range(0, (int)UInt(movie, toChunk.Start + 4))
                .Select(index => ((long)UInt(movie, toChunk.Start + 8 + index * 12), (long)UInt(movie, toChunk.Start + 12 + index * 12))).ToArray();
            var times = Child(movie, sampleTable, "stts");
            // Runs of (count, delta) in 'stts' are expanded to one delta per sample: 2 x 1001 and
            // 1 x 500 become 1001, 1001, 500.
            var deltas = Enumerable.Range(0, (int)UInt(movie, times.Start + 4))
                .SelectMany(index => Enumerable.Repeat(UInt(movie, times.Start + 12 + index * 8), (int)UInt(movie, times.Start + 8 + index * 8)))
                .ToArray();
            int sample = 0, run = 0;
            long clock = 0;
            for (var chunk = 0; chunk < chunkOffsets.Length && sample < count; chunk++)
            {
                while (run + 1 < runs.Length && runs[run + 1].Item1 <= chunk + 1) run++;
                var offset = chunkOffsets[chunk];
                for (var inChunk = 0; inChunk < runs[run].Item2 && sample < count; inChunk++, sample++)
                {
                    var size = (int)(fixedSize != 0 ? fixedSize : UInt(movie, sizes.Start + 12 + sample * 4));
                    // Samples beyond the time table get a zero length.
                    var delta = sample < deltas.Length ? deltas[sample] : 0;
                    // Times are in seconds. With a timescale of 1000, a clock of 3000 and a delta
                    // of 1001 give a start of 3.0 s and a length of 1.001 s.
                    yield return (clock / timescale, delta / timescale, offset, size);
                    // The samples of a chunk lie back to back from its offset.
                    offset += size;
                    clock += delta;
                }
            }
            yield break;
        }
    }

    private static uint UInt(byte[] data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));

    private static (int Start, int End) Child(byte[] data, (int Start, int End) parent, string type) =>
        Children(data, parent, type).FirstOrDefault();

    private static IEnumerable<(int Start, int End)> Children(byte[] data, (int Start, int End) parent, string type)
    {
        var position = parent.Start;
        while (position + 8 <= parent.End)
        {
            long size = UInt(data, position);
            var headerSize = 8;
            // A 64-bit size needs 16 bytes inside the parent. Otherwise the size stays 1, fails
            // the check below, and the walk stops.
            if (size == 1 && position + 16 <= parent.End)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(position + 8));
                headerSize = 16;
            }
            else if (size == 0) size = parent.End - position;
            if (size < headerSize || size > parent.End - position) yield break;
            if (Encoding.ASCII.GetString(data, position + 4, 4) == type)
                yield return (position + headerSize, position + (int)size);
            position += (int)size;
        }
    }

    /// <summary>Sticky values of one GPMF stream (STRM); they apply to the data that follows them.</summary>
    private sealed class StreamState
    {
        /// <summary>
        /// A single scale divides every field, so the default of 1 leaves values unchanged.
        /// </summary>
        public double[] Scale = [1];
        public string Type;
        public DateTime? Utc;
        public uint? Fix;
        public double Precision;
        /// <summary>
        /// The axis order used when the stream has no ORIN.
        /// </summary>
        public string Orientation = "ZXY";
    }

    /// <summary>
    /// Walks GPMF key-length-value entries: a 4-character key, a type character, the size of one
    /// structure, a big-endian repeat count, then the data padded to 4 bytes. Type 0 nests entries.
    /// </summary>
    private void Walk(byte[] data, int position, int end, double start, double duration, StreamState state)
    {
        while (position + 8 <= end)
        {
            var key = Encoding.ASCII.GetString(data, position, 4);
            var type = (char)data[position + 4];
            // The data length is size * repeat bytes; size is one byte and repeat is two.
            int size = data[position + 5], repeat = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position + 6));
            var body = position + 8;
            // An entry running past its parent ends the walk at this level.
            if (body + size * repeat > end) return;
            if (type == '\0')
                Walk(data, body, body + size * repeat, start, duration, key == "STRM" ? new StreamState() : state);
            else switch (key)
            {
                case "TYPE": state.Type = Encoding.ASCII.GetString(data, body, size * repeat).TrimEnd('\0'); break;
                case "ORIN": state.Orientation = Encoding.ASCII.GetString(data, body, size * repeat).TrimEnd('\0'); break;
                case "SCAL": state.Scale = Rows(data, body, type, size, repeat, null).SelectMany(row => row).ToArray(); break;
                case "GPSF": state.Fix = (uint)Rows(data, body, type, size, repeat, null)[0][0]; break;
                case "GPSP": state.Precision = Rows(data, body, type, size, repeat, null)[0][0]; break;
                case "GPSU":
                    // GPSU holds 16 characters of UTC time. A value that does not parse clears it.
                    state.Utc = DateTime.TryParseExact(Encoding.ASCII.GetString(data, body, 16), "yyMMddHHmmss.fff",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)
                        ? utc : null;
                    break;
                case "GPS5" or "GPS9" or "GYRO":
                    var rows = Scaled(Rows(data, body, type, size, repeat, state.Type), state.Scale);
                    for (var index = 0; index < rows.Length; index++)
                        Add(key, rows[index], start + index * duration / rows.Length, index * duration / rows.Length, state);
                    break;
            }
            // Data is padded to 4 bytes, so 15 bytes of data move the position by 8 + 16.
            position = body + (size * repeat + 3 & ~3);
        }
    }

    private void Add(string key, double[] row, double mediaTime, double intoPayload, StreamState state)
    {
        if (key == "GYRO")
        {
            // ORIN names the camera axis of each channel, lower case when reversed; yaw is about Y.
            var channel = state.Orientation.IndexOfAny(['Y', 'y']);
            // A row with no Y channel, or with too few values, is skipped.
            if (channel >= 0 && channel < row.Length)
                gyroscope.Add((mediaTime, state.Orientation[channel] == 'y' ? -row[channel] : row[channel]));
            return;
        }
        // GPS5: lat, lon, alt, 2D speed, 3D speed, with time, fix and precision from GPSU, GPSF, GPSP.
        // GPS9 adds days since 2000, seconds since midnight, DOP and fix to each sample.
        if (row.Length < 5) return;
        // GPS9 rows carry their own fix, time and DOP. GPS5 rows take them from the stream's GPSF,
        // GPSU and GPSP.
        var full = key == "GPS9" && row.Length >= 9;
        var fix = full ? (uint)row[8] : state.Fix;
        // A fix of 0 drops the point. A missing GPSF, which is null, keeps it with GPSFix null.
        if (fix == 0) return;
        // GroundSpeed is stored in km/h from the row's m/s, which is why ReadEmbeddedSpeedForSync
        // divides it by 3.6 again.
        Telemetry.Add(new KLV
        {
            Lat = row[0],
            Lon = row[1],
            Alt = row[2],
            GroundSpeed = row[3] * 3.6,
            MediaTime = mediaTime,
            Time = full ? GpsEpoch.AddDays(row[5]).AddSeconds(row[6]) : state.Utc?.AddSeconds(intoPayload),
            HDOP = full ? row[7] * 100 : state.Precision,
            GPSFix = fix switch { null => null, 2 => "2d", 3 => "3d", _ => "none" },
        });
    }

    private static double[][] Scaled(double[][] rows, double[] scale)
    {
        foreach (var row in rows)
            for (var field = 0; field < row.Length; field++)
            {
                // A single scale value applies to every field; otherwise each field has its own.
                // Fields beyond the list and zero divisors leave the value as it is.
                var divisor = scale.Length == 1 ? scale[0] : field < scale.Length ? scale[field] : 1;
                if (divisor != 0) row[field] /= divisor;
            }
        return rows;
    }

    /// <summary>The entry's structures as numbers; type '?' takes its field types from the stream's TYPE.</summary>
    private static double[][] Rows(byte[] data, int body, char type, int size, int repeat, string fields)
    {
        // A plain type repeats to fill the structure: type 'l' with size 20 gives five 4-byte
        // fields. Type '?' without a TYPE gives empty rows.
        var layout = type == '?' ? fields ?? "" : new string(type, Math.Max(1, size / Width(type)));
        var rows = new double[repeat][];
        for (var row = 0; row < repeat; row++)
        {
            var position = body + row * size;
            rows[row] = new double[layout.Length];
            // A field that would run past the end of its structure stays 0.
            for (var field = 0; field < layout.Length && position + Width(layout[field]) <= body + (row + 1) * size; field++)
            {
                rows[row][field] = Number(data.AsSpan(position), layout[field]);
                position += Width(layout[field]);
            }
        }
        return rows;
    }

    /// <summary>
    /// Unlisted types, including 'l', 'L', 'f' and 'q', are 4 bytes wide.
    /// </summary>
    private static int Width(char type) => type switch
    {
        'b' or 'B' or 'c' => 1,
        's' or 'S' => 2,
        'd' or 'j' or 'J' or 'Q' => 8,
        _ => 4,
    };

    /// <summary>
    /// 'q' and 'Q' are fixed point with 16 and 32 fraction bits. Unknown types read as 0.
    /// </summary>
    private static double Number(ReadOnlySpan<byte> data, char type) => type switch
    {
        'b' => (sbyte)data[0],
        'B' or 'c' => data[0],
        's' => BinaryPrimitives.ReadInt16BigEndian(data),
        'S' => BinaryPrimitives.ReadUInt16BigEndian(data),
        'l' => BinaryPrimitives.ReadInt32BigEndian(data),
        'L' => BinaryPrimitives.ReadUInt32BigEndian(data),
        'f' => BinaryPrimitives.ReadSingleBigEndian(data),
        'd' => BinaryPrimitives.ReadDoubleBigEndian(data),
        'j' => BinaryPrimitives.ReadInt64BigEndian(data),
        'J' => BinaryPrimitives.ReadUInt64BigEndian(data),
        'q' => BinaryPrimitives.ReadInt32BigEndian(data) / 65536.0,
        'Q' => BinaryPrimitives.ReadInt64BigEndian(data) / 4294967296.0,
        _ => 0,
    };
}
