/*
 * Derives team, opponent, an optional date and a lowercase id from a video's file stem or title.
 * The "X vs Y" pair comes from the stem when it has non-whitespace text, else from the title. The
 * date is searched in the title only, so it can be found even when the teams came from the stem.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

public class GameMetadata
{
    public string Team { get; set; }
    public string Opponent { get; set; }
    public string GameDate { get; set; }
    public string GameId { get; set; }
}

public static class GameMetadataExtractor
{
    public static GameMetadata Extract(string fileStem, string videoTitle)
    {
        // Parse from the filename first, then fall back to the video title
        string sourceText = !string.IsNullOrWhiteSpace(fileStem) ? fileStem : (videoTitle ?? "");

        // Pattern: "Team vs Opponent | optional date"
        var vsMatch = Regex.Match(sourceText, @"(.+?)\s+vs\s+(.+?)(\||$)", RegexOptions.IgnoreCase);
        // Returns null unless "vs" is found, in any case, with whitespace on both sides, so "A vs.
        // B" fails and callers must handle null.
        if (!vsMatch.Success) return null;

        var team = vsMatch.Groups[1].Value.Trim();
        var opponent = vsMatch.Groups[2].Value.Trim();

        // Try to extract date from the original video title if available
        var datePattern = videoTitle ?? "";
        var dateMatch = Regex.Match(datePattern, @"(\d{1,2})-(\d{1,2})-(\d{4})");
        string gameDate = null;
        if (dateMatch.Success)
        {
            // Puts the four-digit year first, then the first two numbers in their original order,
            // each padded to two digits.
            gameDate = $"{dateMatch.Groups[3].Value}-{dateMatch.Groups[1].Value.PadLeft(2, '0')}-{dateMatch.Groups[2].Value.PadLeft(2, '0')}";
        }

        // Example: team "New York", opponent "Boston" and no date give "new_york_boston".
        var gameId = gameDate != null
            ? $"{team}_{opponent}_{gameDate}".ToLower().Replace(" ", "_")
            : $"{team}_{opponent}".ToLower().Replace(" ", "_");

        return new GameMetadata
        {
            Team = team,
            Opponent = opponent,
            GameDate = gameDate,
            GameId = gameId
        };
    }
}
