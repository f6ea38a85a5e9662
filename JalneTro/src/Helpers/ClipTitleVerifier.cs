/*
 * Rewrites a clip title so it agrees with the clip's course, returning an empty string to reject
 * it. Snowboarder and skier words first become rider or riders. A title with a turn word is
 * rejected for a straight course; otherwise severity words are dropped, and a left or right phrase
 * survives only if it names the course. A title with no turn word and a Left or Right course is
 * rewritten only when it is exactly a plain road-motion sentence.
 */
using System;
using System.Text.RegularExpressions;

namespace JalneTro.Helpers;

internal static partial class ClipTitleVerifier
{
    [GeneratedRegex(@"\b(?:turns?|turning|turned|bends?|curves?|corners?|carves?|carving|leans?|leaning|hairpin|u-turn)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Turn();

    [GeneratedRegex(@"\b(?:sharp(?:ly)?|tight(?:ly)?|abrupt(?:ly)?|hard|hairpin|winding)\b[\s-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Severity();

    [GeneratedRegex(@"\b(?:(?:to|towards?)\s+the\s+)?(?<direction>left|right)(?:[- ]hand(?:ed)?|wards?)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Direction();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();

    [GeneratedRegex(@"^(?<subject>motorcyclist|cyclist|motorcycle|bike|rider|driver|car) (?:riding|rides|driving|drives|travels|travelling|traveling|moving|moves) (?:on|along|down) (?:a |the )?road$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GenericRoadMotion();

    [GeneratedRegex(@"\b(?:snowboarders?|skiers?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SnowSportParticipant();

    internal static string Verify(string title, ClipCourse course)
    {
        // A word ending in s, such as "skiers", becomes the plural "riders"; "skier" becomes
        // "rider".
        var verified = SnowSportParticipant().Replace(title.Trim(), match =>
            match.Value.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? "riders" : "rider");
        if (Turn().IsMatch(verified))
        {
            if (course == ClipCourse.Straight)
                return "";
            verified = Severity().Replace(verified, "");
            // Course Right with "rider turns sharply to the left" loses "sharply " and then "to
            // the left", leaving "rider turns ", which is trimmed and capitalised to "Rider
            // turns".
            verified = Direction().Replace(verified, match =>
                string.Equals(match.Groups["direction"].Value, course.ToString(), StringComparison.OrdinalIgnoreCase)
                    ? match.Value : "");
            verified = Spaces().Replace(verified, " ").Trim([' ', ',', '.', '-']);
        }
        else if (course is ClipCourse.Left or ClipCourse.Right)
        {
            var direction = course == ClipCourse.Left ? "left" : "right";
            // With Left, "cyclist rides along the road" becomes "cyclist rounds a left bend"; any
            // extra word before or after fails the anchored pattern.
            verified = GenericRoadMotion().Replace(verified, match =>
                $"{match.Groups["subject"].Value} rounds a {direction} bend");
        }
        return verified.Length == 0 ? "" : char.ToUpperInvariant(verified[0]) + verified[1..];
    }
}
