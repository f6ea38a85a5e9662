using JalneTro.Factories;
using JalneTro.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Xml;
using JalneTro.Rendering;
using Alvilix.Metrics;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia;

namespace JalneTro.Helpers;

/// <summary>
/// Builds the widget catalogue from the embedded resources under Assets.Widgets, then appends the
/// sticker gallery.
/// </summary>
public static class WidgetLoader
{
    public static List<WidgetItem> LoadAllWidgets()
    {
        var screenshotAssembly = Assembly.GetExecutingAssembly();
        var assemblyName = screenshotAssembly.GetName().Name;
        var prefix = $"{assemblyName}.Assets.Widgets.";
        var groups = screenshotAssembly
                            .GetManifestResourceNames()
                            .Where(n => n.StartsWith(prefix))
                            .ToList()
                            .GroupBy(res =>
                            {
                                // Resource names are dot-separated, so the segment after "Widgets"
                                // is the widget's folder, e.g.
                                // "App.Assets.Widgets.Speed.widget.xml" groups under "Speed".
                                var parts = res.Split('.');
                                var idx = Array.IndexOf(parts, "Widgets"); // 'Widgets' is the folder name
                                return parts[idx + 1]; // This is the group key for each WidgetItem
                            });
        
        var widgets = new List<WidgetItem>();
        
        foreach (var group in groups)
        {
            // 2) apanha o XML e o PNG dentro desse grupo
            var xmlRes = group.FirstOrDefault(r => r.EndsWith(".xml"));
            var pngRes = group.FirstOrDefault(r => r.EndsWith(".png"));
            
            // A folder needs both an XML and a PNG, or the whole widget is left out.
            if (xmlRes == null || pngRes == null)
            {
                continue;
            }
            
            string xmlContent;

            using (var xmlStream = screenshotAssembly.GetManifestResourceStream(xmlRes))
            using (var reader = new StreamReader(xmlStream))
                xmlContent = reader.ReadToEnd();

            var doc = new XmlDocument();
            doc.LoadXml(xmlContent);

            var name = doc.SelectSingleNode("Widget//Name");
            var type = doc.SelectSingleNode("Widget//Type");
            var props = doc.SelectNodes("Widget//Props");

            Bitmap preview;
            // The GPS path preview is drawn instead of read from the PNG, but the PNG is still
            // required by the check above.
            if (type.InnerText == nameof(WidgetType.GPSPath))
            {
                // The bitmap is drawn on the UI thread, directly when already there, otherwise
                // through a blocking Invoke.
                var dispatcher = Avalonia.Threading.Dispatcher.UIThread;
                preview = dispatcher.CheckAccess()
                    ? CreateGpsPathPreview()
                    : dispatcher.Invoke(
                        CreateGpsPathPreview,
                        Avalonia.Threading.DispatcherPriority.Background);
            }
            else using (var imgStream = screenshotAssembly.GetManifestResourceStream(pngRes))
                preview = new Bitmap(imgStream);

            var widget = new WidgetItem
            {
                Name = name.InnerText,
                Type = type.InnerText,
                Preview = preview
            };

            // Only the first Props node is read, and each child element becomes one property:
            // element name as Name, text as Value.
            if (props != null && props.Count > 0)
            {
                widget.Props = new ObservableCollection<Property>();

                for (var i = 0; i < props[0].ChildNodes.Count; i++)
                    widget.Props.Add(new()
                    {
                        Name = props[0].ChildNodes[i].Name,
                        Value = props[0].ChildNodes[i].InnerText
                    });
            }

            widgets.Add(widget);
        }

        // Grade is moved to sit right after Total_Distance.
        var gradeWidget = widgets.Find(widget => widget.Type == "Grade");
        var totalDistanceIndex = widgets.FindIndex(widget => widget.Type == "Total_Distance");
        if (gradeWidget != null && totalDistanceIndex >= 0)
        {
            widgets.Remove(gradeWidget);
            // Total_Distance's index is looked up again because removing Grade may have shifted it
            // down by one.
            widgets.Insert(widgets.FindIndex(widget => widget.Type == "Total_Distance") + 1,
                gradeWidget);
        }

        // Stickers always come after every embedded widget.
        widgets.AddRange(DesktopStickers.Gallery());
        
        return widgets;
    }

    private static Bitmap CreateGpsPathPreview()
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(240, 160));
        using var context = bitmap.CreateDrawingContext();
        // A fixed five-point sample path, so the preview does not depend on loaded footage.
        SharedWidgetDrawing.Draw(context, new WidgetFrame(
            "GPS Path",
            "Glass",
            "NONE",
            "#79AAFA",
            null,
            0,
            100,
            240,
            160,
            100,
            260,
            0,
            0,
            18,
            null,
            new[]
            {
                new[] { 0d, 0.1d },
                new[] { 0.22d, 0.75d },
                new[] { 0.42d, 0.3d },
                new[] { 0.67d, 0.5d },
                new[] { 1d, 0.92d }
            }));
        return bitmap;
    }
}
