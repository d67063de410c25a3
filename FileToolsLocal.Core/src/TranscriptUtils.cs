using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class TranscriptSegment
{
    public double StartSec { get; set; }
    public string Text { get; set; }
}

public class TranscriptChunk
{
    public string Text { get; set; }
    public double StartSec { get; set; }
    public double EndSec { get; set; }
}

public class ParsedTranscript
{
    public string VideoTitle { get; set; }
    public string VideoUrl { get; set; }
    public List<TranscriptSegment> Segments { get; set; }

    public ParsedTranscript()
    {
        Segments = new List<TranscriptSegment>();
    }
}

public static class YouTubeTranscriptParser
{
    /// <summary>
    /// Parse a .video.txt–style transcript into ParsedTranscript.
    /// Works for NTFS ADS text or plain files with the same shape.
    /// </summary>
    public static ParsedTranscript Parse(string raw)
    {
        var parsed = new ParsedTranscript();

        if (string.IsNullOrWhiteSpace(raw))
        {
            parsed.VideoTitle = "";
            parsed.VideoUrl = "";
            return parsed;
        }

        // Normalize and trim
        raw = raw.Replace("\uFEFF", string.Empty).Trim();

        // 1) Split into title, URL and timestamped body
        int urlPos = IndexOfHttp(raw);
        string videoTitle = "";
        string videoUrl = "";
        string bodyWithTimestamps = "";

        if (urlPos >= 0)
        {
            // Title is everything before the URL; URL runs up to the first timestamp "["
            videoTitle = raw.Substring(0, urlPos).Trim();
            // The first "[" after the URL marks the body; with no timestamps the whole rest
            // becomes the URL.
            int bracketAfterUrl = raw.IndexOf('[', urlPos);
            if (bracketAfterUrl > urlPos)
            {
                videoUrl = raw.Substring(urlPos, bracketAfterUrl - urlPos).Trim();
                bodyWithTimestamps = raw.Substring(bracketAfterUrl).Trim();
            }
            else
            {
                videoUrl = raw.Substring(urlPos).Trim();
                bodyWithTimestamps = "";
            }
        }
        else
        {
            // No URL: title is everything before the first timestamp "["
            int firstBracket = raw.IndexOf('[');
            // A "[" at position 0 fails this test, leaving the whole text as title and no
            // segments.
            if (firstBracket > 0)
            {
                videoTitle = raw.Substring(0, firstBracket).Trim();
                bodyWithTimestamps = raw.Substring(firstBracket).Trim();
            }
            else
            {
                videoTitle = raw;
                bodyWithTimestamps = "";
            }
        }

        parsed.VideoTitle = videoTitle;
        parsed.VideoUrl = videoUrl;

        // 2) Parse [HH:MM:SS] blocks
        var segments = new List<TranscriptSegment>();

        if (!string.IsNullOrEmpty(bodyWithTimestamps))
        {
            // Match: [HH:MM:SS] then everything up to the next [ or end
            string pattern = @"\[(\d{2}):(\d{2}):(\d{2})\]\s*(.*?)(?=\[\d{2}:\d{2}:\d{2}\]|$)";
            var regex = new Regex(pattern, RegexOptions.Singleline);
            var matches = regex.Matches(bodyWithTimestamps);

            foreach (Match m in matches)
            {
                if (!m.Success) continue;

                int h = int.Parse(m.Groups[1].Value);
                int mi = int.Parse(m.Groups[2].Value);
                int s = int.Parse(m.Groups[3].Value);
                double startSec = h * 3600 + mi * 60 + s;

                string text = m.Groups[4].Value.Trim();
                if (text.Length == 0)
                {
                    // Placeholder keeps the timestamp as a segment even with no text.
                    text = "[no transcript text]";
                }

                segments.Add(new TranscriptSegment
                {
                    StartSec = startSec,
                    Text = text
                });
            }
        }

        parsed.Segments = segments;
        return parsed;
    }

    private static int IndexOfHttp(string s)
    {
        if (string.IsNullOrEmpty(s)) return -1;

        int p1 = s.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
        int p2 = s.IndexOf("http://", StringComparison.OrdinalIgnoreCase);

        // Whichever scheme appears first wins.
        if (p1 >= 0 && p2 >= 0)
            return Math.Min(p1, p2);
        if (p1 >= 0)
            return p1;
        return p2;
    }

    /// <summary>
    /// Extract videoId from a YouTube URL (basic helper).
    /// </summary>
    public static string ExtractVideoId(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        try
        {
            var uri = new Uri(url);
            var host = uri.Host.ToLowerInvariant();

            // Host check is a substring test, and the v value is returned as written, not
            // URL-decoded.
            if (host.Contains("youtube.com"))
            {
                var query = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in query)
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    if (kv.Length == 2 && kv[0] == "v")
                        return kv[1];
                }
            }
            else if (host.Contains("youtu.be"))
            {
                var path = uri.AbsolutePath.Trim('/');
                if (!string.IsNullOrEmpty(path))
                    return path;
            }
        }
        catch
        {
            // ignore, fall back to null
        }

        return null;
    }

    /// <summary>
    /// Build chunks from transcript segments, grouping consecutive segments
    /// until chunk text length exceeds maxChars.
    /// </summary>
    public static List<TranscriptChunk> BuildChunks(
        List<TranscriptSegment> segments,
        int maxChars = 800)
    {
        var chunks = new List<TranscriptChunk>();
        if (segments == null || segments.Count == 0)
            return chunks;

        var buffer = new List<string>();
        // Start comes from the first segment even if its text is blank and skipped.
        double chunkStart = segments[0].StartSec;
        double currentEnd = chunkStart;

        foreach (var seg in segments)
        {
            var t = seg.Text;
            if (string.IsNullOrWhiteSpace(t))
                continue;

            var candidate = buffer.Count == 0
                ? t
                : string.Join(" ", buffer) + " " + t;

            // A single segment longer than maxChars still becomes its own chunk, so chunks may
            // exceed the limit.
            if (candidate.Length > maxChars && buffer.Count > 0)
            {
                // Close current chunk
                var chunkText = string.Join(" ", buffer).Trim();
                chunks.Add(new TranscriptChunk
                {
                    Text = chunkText,
                    StartSec = chunkStart,
                    EndSec = currentEnd
                });

                // Start new chunk
                buffer.Clear();
                buffer.Add(t);
                chunkStart = seg.StartSec;
                // EndSec is the start of the last segment in the chunk, not when it ends; a
                // one-segment chunk has StartSec equal to EndSec.
                currentEnd = seg.StartSec;
            }
            else
            {
                buffer.Add(t);
                currentEnd = seg.StartSec;
            }
        }

        // Flush remainder
        if (buffer.Count > 0)
        {
            var chunkText = string.Join(" ", buffer).Trim();
            chunks.Add(new TranscriptChunk
            {
                Text = chunkText,
                StartSec = chunkStart,
                EndSec = currentEnd
            });
        }

        return chunks;
    }

    /// <summary>
    /// Build a YouTube deep link for a given video and start time (in seconds).
    /// </summary>
    /// <param name="videoIdOrUrl">Either a raw videoId OR a full YouTube URL.</param>
    /// <param name="startSec">Start time in seconds.</param>
    /// <param name="leadSeconds">Seconds of lead-in before the event (default 1s).</param>
    public static string BuildYouTubeDeepLink(string videoIdOrUrl, double startSec, int leadSeconds = 1)
    {
        // Clamp and round
        int t = Math.Max(0, (int)Math.Round(startSec) - leadSeconds);

        string url = videoIdOrUrl ?? "";

        // If it looks like a pure videoId, turn it into a proper youtube URL
        if (url.Length == 11 && !url.Contains("http"))
        {
            url = "https://www.youtube.com/watch?v=" + url;
        }

        if (string.IsNullOrWhiteSpace(url))
            return "";

        // Strip any existing ?t=, &t=, &t=…s
        url = Regex.Replace(url, @"([?&])t=\d+s?", "$1", RegexOptions.IgnoreCase);
        url = url.TrimEnd('?', '&');

        // Figure out separator
        string sep = url.Contains("?") ? "&" : "?";

        // Build final link
        return url + sep + "t=" + t.ToString() + "s";
    }

    public static string ExtractYouTubeVideoIdLoose(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        // Normal case: YouTube URL -> pull the v= parameter
        var m = System.Text.RegularExpressions.Regex.Match(
            input,
            @"[?&]v=([A-Za-z0-9_-]{11})",
            RegexOptions.IgnoreCase);

        if (!m.Success) return null;   // no video id in this string

        return m.Groups[1].Value;
    }
}
