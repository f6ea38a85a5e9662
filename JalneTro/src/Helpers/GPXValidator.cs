/*
 * Decides whether a GPX document is usable. The root element must be named gpx, at least one track
 * point, waypoint or route point must exist, and track points must have in-range coordinates and
 * never go back in time. Only track points are checked in detail; waypoints and route points count
 * only toward the non-empty test.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace JalneTro.Helpers
{
    internal static class GPXValidator
    {
        public static bool IsValid(string xml)
        {
            XDocument document;
            try
            {
                // XDocument.Load treats the string as a file path or URI. Only XmlException is
                // turned into false; other load errors reach the caller.
                document = XDocument.Load(xml);
            }
            catch (XmlException)
            {
                return false;
            }

            if (document.Root == null || document.Root.Name.LocalName != "gpx")
                return false;

            // Child elements are looked up in the root's own namespace. A GPX 1.0, 1.1 or
            // unnamespaced file matches as long as its elements use the same namespace as the
            // root.
            var gpxNamespace = document.Root.Name.Namespace;
            var trackPoints = document.Descendants(gpxNamespace + "trkpt").ToList();
            var waypoints = document.Descendants(gpxNamespace + "wpt").ToList();
            var routePoints = document.Descendants(gpxNamespace + "rtept").ToList();

            if (trackPoints.Count == 0 && waypoints.Count == 0 && routePoints.Count == 0)
                return false;

            DateTime? previousTime = null;
            var invalidPoints = 0;
            var nonAscendingPoints = 0;
            foreach (var point in trackPoints)
            {
                var latitudeAttribute = point.Attribute("lat");
                var longitudeAttribute = point.Attribute("lon");
                // The negated range tests also reject NaN, since every comparison with NaN is
                // false.
                if (latitudeAttribute == null ||
                    longitudeAttribute == null ||
                    !double.TryParse(latitudeAttribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) ||
                    !double.TryParse(longitudeAttribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude) ||
                    !(latitude >= -90 && latitude <= 90) ||
                    !(longitude >= -180 && longitude <= 180))
                {
                    invalidPoints++;
                    continue;
                }

                var timeElement = point.Element(gpxNamespace + "time");
                // A missing or unparseable time is skipped and does not update previousTime. Times
                // without an offset are taken as UTC.
                if (timeElement != null &&
                    DateTime.TryParse(
                        timeElement.Value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var timestamp))
                {
                    // Equal timestamps are allowed, but any single step backwards rejects the
                    // whole file. Points with bad coordinates never reach this check.
                    if (previousTime.HasValue && timestamp < previousTime.Value)
                        nonAscendingPoints++;
                    previousTime = timestamp;
                }
            }

            if (nonAscendingPoints > 0)
                return false;
            // Example: 3 track points with 2 invalid pass (2 < 3), while 3 of 3 invalid fail. A
            // file with only waypoints or route points passes here.
            return trackPoints.Count == 0 || invalidPoints < trackPoints.Count;
        }
    }
}
