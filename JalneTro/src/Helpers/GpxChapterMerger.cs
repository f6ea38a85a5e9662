/*
 * Joins the track segments of several GPX files into one GPX 1.1 file with a single named track.
 * Merge gathers segments from each existing input and wraps loose track points into a segment
 * where a file has none. It rebuilds every element through NormalizeElement so it lands in the GPX
 * 1.1 namespace, and writes the output only if something was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalneTro.Helpers
{
    internal static class GpxChapterMerger
    {
        public static bool Merge(IEnumerable<string> inputPaths, string outputPath, string trackName)
        {
            ArgumentNullException.ThrowIfNull(inputPaths);

            var trackSegments = new List<XElement>();
            // Missing paths are skipped silently. A file that exists but fails to parse throws out
            // of Merge.
            foreach (var inputPath in inputPaths.Where(File.Exists))
            {
                var document = XDocument.Load(inputPath, LoadOptions.PreserveWhitespace);
                // Matching by local name picks up segments in any namespace. All segments of the
                // file are kept, in document order.
                var segments = document.Descendants().Where(element => element.Name.LocalName == "trkseg").ToList();
                if (segments.Count > 0)
                {
                    trackSegments.AddRange(
                        segments.Select(segment => new XElement(segment)));
                    continue;
                }

                // Fallback for files with track points but no trkseg: all their points go into one
                // new segment.
                var points = document.Descendants()
                    .Where(element => element.Name.LocalName == "trkpt")
                    .Select(point => new XElement(point))
                    .ToList();
                if (points.Count > 0)
                    trackSegments.Add(new XElement("trkseg", points));
            }

            // Returns false without creating or touching the output file.
            if (trackSegments.Count == 0)
                return false;

            XNamespace gpx = "http://www.topografix.com/GPX/1/1";
            // Only element children of each segment are carried over. Text and whitespace directly
            // inside trkseg are dropped.
            var normalizedSegments = trackSegments.Select(segment =>
                new XElement(gpx + "trkseg",
                    segment.Elements().Select(NormalizeElement)));

            var mergedDocument = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(gpx + "gpx",
                    new XAttribute("version", "1.1"),
                    new XAttribute("creator", "JalneTro"),
                    new XElement(gpx + "trk",
                        new XElement(gpx + "name", trackName),
                        normalizedSegments)));

            // The output folder is created if needed, and an existing file at outputPath is
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            mergedDocument.Save(outputPath);
            return true;
        }

        /// <summary>
        /// Rebuilds an element and its subtree recursively. Namespace declaration attributes are
        /// left out so LINQ to XML can write declarations that match the new names. Other
        /// attributes, and non-element nodes such as text, pass through.
        /// </summary>
        private static XElement NormalizeElement(XElement source)
        {
            XNamespace gpx = "http://www.topografix.com/GPX/1/1";
            // Only elements with no namespace or the GPX 1.0 namespace are moved into GPX 1.1.
            // Extension elements keep their own namespace.
            return new XElement(source.Name.NamespaceName.Length == 0
                    || source.Name.NamespaceName == "http://www.topografix.com/GPX/1/0"
                    ? gpx + source.Name.LocalName
                    : source.Name,
                source.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration),
                source.Nodes().Select(node =>
                    node is XElement child ? NormalizeElement(child) : node));
        }
    }
}
