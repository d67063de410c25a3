/*
 * Splits extracted text into chunks at blank-line paragraph boundaries. ChunkText normalizes line
 * endings, records each paragraph's offset, and collects paragraphs in a buffer. The buffer
 * becomes a TextChunk whenever LooksLikeHeader flags the next paragraph as a heading, or when that
 * paragraph would push the buffer past maxChars, so a heading always opens a new chunk. Offsets
 * count characters in the LF-normalized text, not the raw input.
 */
using System.Text;

namespace PDFExtractor;

internal class ChunkUtils
{
    /// <summary>
    /// Returns true for short single-line text that equals a keyword or starts with one followed by
    /// a space, or that has at most eight words with at least 60% of its letters uppercase. For
    /// example, "Q3 Results" has 2 capitals in 8 letters (0.25) and no keyword, so it is false.
    /// </summary>
    private static bool LooksLikeHeader(string paragraph)
    {
        if (string.IsNullOrWhiteSpace(paragraph))
            return false;

        var p = paragraph.Trim();

        // Too long => probably a paragraph
        if (p.Length == 0 || p.Length > 120)
            return false;

        // Multi-line => paragraph
        if (p.Contains('\n')) 
            return false;

        // Common slide-deck headers
        var keywords = new[]
        {
            "slide ", "team", "founder", "founders", "management",
            "leadership", "problem", "solution", "product", "technology",
            "traction", "financial", "financials", "market", "competition",
            "competitive", "summary", "overview", "roadmap", "funding", "ask"
        };

        var loweir = p.ToLowerInvariant();

        foreach (var kw in keywords)
        {
            if (loweir.StartsWith(kw + " ") || loweir == kw)
                return true;
        }

        // Title-like heuristic: few words, mostly title case / all caps
        var words = p.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 8)
        {
            int letters = 0;
            int caps = 0;
            foreach (var ch in p)
            {
                if (char.IsLetter(ch))
                {
                    letters++;
                    if (char.IsUpper(ch)) caps++;
                }
            }

            // A line with no letters, such as "2024" or "---", is never treated as a title by this
            // rule.
            if (letters > 0 && (double)caps / letters >= 0.6)
                return true;
        }

        return false;
    }



    /// <summary>
    /// End minus Start always equals Text.Length, because every flush sets End from the length of
    /// the trimmed segment.
    /// </summary>
    public class TextChunk
    {
        public string Text { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
    }

    /// <summary>
    /// Returns an empty list for null or whitespace input. A single paragraph longer than maxChars
    /// becomes one oversized chunk, because the size check only fires when text is already
    /// buffered.
    /// </summary>
    public static List<TextChunk> ChunkText(string text, int maxChars = 1200, int overlapChars = 200)
    {
        var chunks = new List<TextChunk>();

        if (string.IsNullOrWhiteSpace(text))
            return chunks;

        // Primary split on blank lines (paragraphs)
        var rawParagraphs = text
            .Replace("\r\n", "\n")
            .Split(new[] { "\n\n" }, StringSplitOptions.None)
            .ToList();

        // Precompute approximate start positions for each paragraph in the original text
        var paragraphStarts = new List<int>();
        int runningIndex = 0;
        foreach (var p in rawParagraphs)
        {
            paragraphStarts.Add(runningIndex);
            // Each paragraph is followed by exactly one removed "\n\n". For example, "a\n\n\n\nb"
            // splits into "a", "" and "b", with offsets 0, 3 and 5, which match their positions in
            // the normalized text.
            runningIndex += p.Length + 2; // +2 for the "\n\n" we removed
        }

        var sb = new StringBuilder();
        int currentStart = 0; // start index in original text for current segment
        int index = 0;

        for (int i = 0; i < rawParagraphs.Count; i++)
        {
            var para = rawParagraphs[i];
            var paraStart = paragraphStarts[i];

            var trimmedPara = para.Trim();
            bool isHeader = LooksLikeHeader(trimmedPara);
            // Example with maxChars 1200: a 1000-char buffer plus a 300-char paragraph gives 1000
            // + 300 + 2 = 1302 > 1200, so the buffer is flushed first. After a header flush the
            // buffer is empty, so this flag is then ignored.
            bool sizeWouldOverflow = sb.Length > 0 && (sb.Length + para.Length + 2 > maxChars);

            // 1) If this looks like a HEADER and we already have some text, flush first.
            if (isHeader && sb.Length > 0)
            {
                var segment = sb.ToString().Trim();
                if (!string.IsNullOrEmpty(segment))
                {
                    int start = currentStart;
                    int end = start + segment.Length;
                    chunks.Add(new TextChunk
                    {
                        Text = segment,
                        Start = start,
                        End = end
                    });
                }

                sb.Clear();
                currentStart = paraStart;
            }

            // 2) Existing size-based guard
            if (sb.Length > 0 && sizeWouldOverflow)
            {
                var segment = sb.ToString().Trim();
                if (!string.IsNullOrEmpty(segment))
                {
                    int start = currentStart;
                    int end = start + segment.Length;
                    chunks.Add(new TextChunk
                    {
                        Text = segment,
                        Start = start,
                        End = end
                    });
                }

                sb.Clear();
                currentStart = paraStart;
            }

            // Append paragraph
            if (sb.Length > 0)
                sb.Append("\n\n");

            // Whitespace is trimmed only at flush time, so empty paragraphs add separators but
            // never form a chunk of their own.
            sb.Append(para);
        }

        // Flush leftover text
        if (sb.Length > 0)
        {
            var segment = sb.ToString().Trim();
            if (!string.IsNullOrEmpty(segment))
            {
                int start = currentStart;
                int end = start + segment.Length;
                chunks.Add(new TextChunk
                {
                    Text = segment,
                    Start = start,
                    End = end
                });
            }
        }

        return chunks;
    }

}
