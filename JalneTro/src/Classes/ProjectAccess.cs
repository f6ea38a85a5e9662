/*
 * Decides whether an entitlement allows an export, returning the first blocking message or null
 * when the export is allowed.
 */
using System.Text.Json;
using JalneTro.Exporter;
using JalneTro.Models;
namespace JalneTro.Classes;
internal static class ProjectAccess{
    /// <summary>
    /// Any ';', '[' or ']' counts as an effect; otherwise each comma part is judged by its name
    /// before '='. "scale=1280:720,hflip" gives only listed names, so false; "eq=contrast=1.2"
    /// gives "eq", so true.
    /// </summary>
    internal static bool HasVisualEffects(string? filters)=>!string.IsNullOrWhiteSpace(filters)&&(filters.IndexOfAny([';','[',']'])>=0||filters.Split(',').Any(x=>x.Trim().Split('=')[0] is not("null" or "crop" or "scale" or "hflip" or "vflip" or "pad" or "setsar" or "transpose")));
    internal static string? ExportRestriction(JalneTro.Accounts.Entitlement grant,ExportOutputKind output,StoryPlan? story,TelemetrySpeedPlan? speed,string? filters)
    {if(output==ExportOutputKind.ProjectPackage)return null;
    if(story!=null&&!JalneTro.Accounts.PlanAccess.Has(grant,"story.adaptive"))return"Pro or Ultimate is required to export Adaptive Stories. Upgrade or remove these edits; nothing will be silently removed.";
    if(speed is{Zones.Count:>0} && !JalneTro.Accounts.PlanAccess.Has(grant,"telemetry.speed"))return"Pro or Ultimate is required to export telemetry speed effects. Upgrade or remove these edits; nothing will be silently removed.";
    if(output!=ExportOutputKind.Video&&!JalneTro.Accounts.PlanAccess.Has(grant,"export.advanced"))return"Pro or Ultimate is required for PNG, transparent, chroma and grayscale-matte exports. Free exports video with a watermark.";
    if(HasVisualEffects(filters)&&!JalneTro.Accounts.PlanAccess.Has(grant,"edit.effects"))return"Pro or Ultimate is required for grayscale, filters and visual adjustments. Remove the effects or upgrade.";
    return null;}
}
