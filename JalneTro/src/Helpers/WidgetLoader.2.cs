/*
 * Builds the catalogue of available widgets from resources embedded in the running assembly.
 * Resources under "<assembly>.Assets.Widgets." are grouped by the name segment after "Widgets".
 * Each group that has both an .xml and a .png resource becomes a WidgetItem with a preview bitmap,
 * name and type from the XML, and properties from its first Props element. Groups missing either
 * file are skipped.
 */
using Avalonia.Media.Imaging;
using JalneTro.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace JalneTro.Helpers
{
    public static class WidgetLoader
    {
        public static List<WidgetItem> LoadAllWidgets()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetName().Name;
            string prefix = name + ".Assets.Widgets.";

            // Get all resource names under Assets.Widgets
            var resourceNames = assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix))
                .ToList();

            // Group by folder/widget name
            var widgetGroups = resourceNames
                .GroupBy(res =>
                {
                    // Embedded resource names use dots as separators, so
                    // "App.Assets.Widgets.Altimeter.widget.xml" yields "Altimeter" as the segment
                    // after "Widgets".
                    var parts = res.Split('.');
                    var widgetFolderIndex = Array.IndexOf(parts, "Widgets");
                    return parts[widgetFolderIndex + 1]; // widget folder name
                });


            var widgets = new List<WidgetItem>();

            foreach (var group in widgetGroups)
            {
                // Only the first .xml and the first .png of each group are used.
                var xmlResource = group.FirstOrDefault(r => r.EndsWith(".xml"));
                var imageResource = group.FirstOrDefault(r => r.EndsWith(".png"));

                if (xmlResource != null && imageResource != null)
                {
                    // Load XML text
                    string xmlText;
                    using (var stream = assembly.GetManifestResourceStream(xmlResource))
                    using (var reader = new StreamReader(stream))
                        xmlText = reader.ReadToEnd();

                    // Load image
                    Bitmap previewBitmap;
                    using (var stream = assembly.GetManifestResourceStream(imageResource))
                        previewBitmap = new Bitmap(stream);

                    // Parse XML
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlText);

                    // "Widget//Name" matches a Name element at any depth under the root Widget
                    // element.
                    var nameNode = xmlDoc.SelectSingleNode("Widget//Name");
                    var typeNode = xmlDoc.SelectSingleNode("Widget//Type");
                    var propsNode = xmlDoc.SelectNodes("Widget//Props");

                    var widgetItem = new WidgetItem
                    {
                        Name = nameNode.InnerText,
                        Type = typeNode.InnerText,
                        Preview = previewBitmap
                    };

                    // Load properties
                    if (propsNode != null && propsNode.Count > 0)
                    {
                        widgetItem.Props = new ObservableCollection<Property>();
                        // Each child of the first Props element becomes a Property named after the
                        // element with its text as value, e.g. <Opacity>1</Opacity> gives Opacity
                        // = "1".
                        for (int i = 0; i < propsNode[0].ChildNodes.Count; i++)
                        {
                            widgetItem.Props.Add(new Property
                            {
                                Name = propsNode[0].ChildNodes[i].Name,
                                Value = propsNode[0].ChildNodes[i].InnerText
                            });
                        }
                    }

                    widgets.Add(widgetItem);
                }
            }
            return widgets;
        }
    }


}
