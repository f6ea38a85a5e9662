/*
 * Decides whether a project may be exported under the user's plan. It returns null when the export
 * is allowed, or else a message for the first plan rule that blocks it. ExportRestriction works
 * through stories, speed zones, output kind, filters and widget edits in a fixed order. Widget
 * edits are judged by comparing each widget's Style, color and opacity properties with per-type
 * defaults. Those defaults are read once from embedded XML resources into a shared lazy
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using JalneTro.Accounts;
using JalneTro.Exporter;
using JalneTro.Models;
using PlanAccessPolicy = JalneTro.Accounts.PlanAccess;

namespace JalneTro.Classes;

internal static class ProjectAccess
{
    // Widget Style is stored as "Name,N". Only the default style name with a trailing 0 counts as
    // standard; any other style, color or opacity delta is a premium edit.
    internal static bool IsCustomized(Alvilix.Models.WidgetConfig widget)
    {
        // Deleted widgets never count as customized, whatever their properties hold.
        if (widget.IsDeleted) return false;
        // Names and values are parallel lists matched by index, so missing or differently sized
        // lists count as customized.
        if (widget.PropName == null || widget.PropValue == null || widget.PropName.Count != widget.PropValue.Count) return true;
        for (int i = 0; i < widget.PropName.Count; i++)
        {
            string k = widget.PropName[i], v = widget.PropValue[i];
            if (k.Equals("Style", StringComparison.OrdinalIgnoreCase))
            {
                // Unknown or malformed Style payloads fail closed.
                if (!Defaults.Value.TryGetValue(widget.Type, out var style) || !style.TryGetValue(k, out var defaultStyle)) return true;
                var styleParts = v.Split(',');
                var defaultParts = defaultStyle.Split(',');
                // Only the first comma part and the last part are checked. For example, with a
                // default of "Classic,3", "Classic,0" passes, while "Classic,2" or "Bold,0" counts
                // as customized. A bare "0" also counts, because it splits into fewer than two
                // parts.
                if (!int.TryParse(styleParts.Last(), out var repeat) || repeat != 0 || styleParts.Length < 2 || !string.Equals(styleParts[0], defaultParts[0], StringComparison.Ordinal)) return true;
            }
            if (k.Equals("ForeColor", StringComparison.OrdinalIgnoreCase) || k.Equals("BackColor", StringComparison.OrdinalIgnoreCase) || k.Equals("Opacity", StringComparison.OrdinalIgnoreCase))
            {
                if (!Defaults.Value.TryGetValue(widget.Type, out var props) || !props.TryGetValue(k, out var defaultValue)) return true;
                if (k.EndsWith("Color", StringComparison.OrdinalIgnoreCase))
                {
                    // Colors are compared after parsing, so different spellings of the same color
                    // match. A value that fails to parse on either side counts as customized.
                    try { if (Color.Parse(v) != Color.Parse(defaultValue)) return true; } catch { return true; }
                }
                // Opacity is compared as stored in the widget's schema.
                else if (!string.Equals(v, defaultValue, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    // Filter graphs, and any filter other than plain geometry ones, count as visual effects.
    internal static bool HasVisualEffects(string? filters)
        => !string.IsNullOrWhiteSpace(filters) && (filters.IndexOfAny(new[] { ';', '[', ']' }) >= 0 || filters.Split(',').Any(x => x.Trim().Split('=')[0] is not "null" and not "crop" and not "scale" and not "hflip" and not "vflip" and not "pad" and not "setsar" and not "transpose"));
    /// <summary>
    /// Checks return on the first failure, so a project with both an adaptive story and restyled
    /// widgets reports only the story message.
    /// </summary>
    internal static string? ExportRestriction(Entitlement grant, ExportOutputKind output, IEnumerable<Alvilix.Models.WidgetConfig>? widgets, StoryPlan? story, TelemetrySpeedPlan? speed, string? filters)
    {
        // Project packages skip every plan check.
        if (output == ExportOutputKind.ProjectPackage) return null;
        if (story != null && !PlanAccessPolicy.Has(grant, "story.adaptive")) return "Pro or Ultimate is required to export Adaptive Stories. Upgrade or remove these edits; nothing will be silently removed.";
        // A speed plan with no zones needs no entitlement.
        if (speed != null && speed.Zones is { Count: > 0 } && !PlanAccessPolicy.Has(grant, "telemetry.speed")) return "Pro or Ultimate is required to export telemetry speed effects. Upgrade or remove these edits; nothing will be silently removed.";
        // Only the plain video-with-widgets output is free; every other output kind needs the
        // advanced export grant.
        if (output != ExportOutputKind.VideoWithWidgets && !PlanAccessPolicy.Has(grant, "export.advanced")) return "Pro or Ultimate is required for PNG, transparent, chroma and grayscale-matte exports. Free exports video with standard widgets and a watermark.";
        if (HasVisualEffects(filters) && !PlanAccessPolicy.Has(grant, "edit.effects")) return "Pro or Ultimate is required for grayscale, filters and visual adjustments. Remove the effects or upgrade.";
        // Any stops at the first customized widget, and the defaults are first loaded only when a
        // widget reaches a Style or color check.
        if (widgets is not null && widgets.Any(IsCustomized) && !PlanAccessPolicy.Has(grant, "widgets.customize")) return "Pro or Ultimate is required for custom widget styles and colors. Use standard styles/colors or upgrade; your project has not been changed.";
        return null;
    }

    // Baseline Widget defaults are loaded lazily once from embedded resources and then remain read-only.
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Defaults = new(() =>
    {
        var defaults = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var asm = typeof(ProjectAccess).Assembly;
        // Only resources with ".Assets.Widgets." in the name and an ".xml" ending are read. If two
        // files declare the same Type, the one enumerated later replaces the earlier entry.
        foreach (var resource in asm.GetManifestResourceNames().Where(x => x.Contains(".Assets.Widgets.") && x.EndsWith(".xml")))
        {
            using var stream = asm.GetManifestResourceStream(resource);
            var doc = System.Xml.Linq.XDocument.Load(stream!);
            var type = doc.Root?.Element("Type")?.Value;
            if (type is null) continue;
            // Widget types are matched ordinally, while property names inside a type are matched
            // ignoring case, which fits the case-insensitive key checks in IsCustomized.
            defaults[type] = doc.Root!.Element("Props")!.Elements().ToDictionary(static x => x.Name.LocalName, static x => x.Value, StringComparer.OrdinalIgnoreCase);
        }
        return defaults;
    });
}
