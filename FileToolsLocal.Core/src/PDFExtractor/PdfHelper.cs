/*
 * Converts a PDF into markdown-flavoured text, one entry per page plus a combined text, by reading
 * PdfPig word positions rather than the raw page string. ExtractDocumentInWorker walks the pages
 * in order and sends each page down one of three paths: contents pages become a blank line, sparse
 * scattered pages become a label summary, and every other page is regrouped into visual lines.
 * Those lines are then either collected as column-aligned table rows or written as plain text. The
 * per-page local functions share the output builder, the pending table and the page's start
 * offset, so a pending table must be flushed before any plain line is written and again before the
 * page is finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FileToolsLocal.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PDFExtractor
{
    /// <summary>
    /// Extracts text from PDF files, turning column-aligned rows into markdown tables,
    /// skipping table-of-contents pages and summarising diagram pages.
    /// </summary>
    public static class PdfHelper
    {
        /// <summary>
        /// Slack in page coordinate units, used twice: words whose bottoms differ by at most this
        /// much share a line, and a word may start this far left of a column boundary and still
        /// fall in that column.
        /// </summary>
        private const double Tolerance = 6d;
        /// <summary>
        /// Runs of fewer aligned rows than this are written as plain text instead of a markdown
        /// table.
        /// </summary>
        private const int MinTableRowsToEmit = 3;
        private const int MaxColumnsForTable = 8;
        private const int MaxPages = 500;
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 characters; checked against each page's raw text and against
        /// the running output size.
        /// </summary>
        private const int MaxExtractedChars = 8 * 1024 * 1024;

        public static string ExtractText(string filePath, SpellHelper? spell = null)
        {
            // Blocks on the asynchronous extractor with no cancellation and returns only its Text
            // part.
            return PdfTextExtraction.ExtractAsync(filePath, CancellationToken.None).GetAwaiter().GetResult().Text;
        }

        /// <summary>
        /// Opens the file, rejects documents over MaxPages before reading any page, then builds the
        /// per-page entries and the whole-document text in one pass over the pages.
        /// </summary>
        public static PdfTextDocument ExtractDocumentInWorker(string filePath)
        {
            var result = new PdfTextDocument();
            var outBuilder = new StringBuilder();

            using (var document = PdfDocument.Open(filePath))
            {
                if (document.NumberOfPages > MaxPages)
                {
                    throw new InvalidDataException("PDF exceeds the 500-page processing limit. Split it into smaller documents.");
                }

                BuildMetadataHeader(document, filePath);

                int pageNumber = 0;
                foreach (var page in document.GetPages())
                {
                    pageNumber++;
                    // The pending table is reset for every page, so a table never continues across
                    // a page break.
                    List<List<string>>? currentTable = null;
                    // The raw page text is used only for the size check, contents-page detection
                    // and the word count; the emitted text comes from word positions.
                    string pageText = page.Text ?? string.Empty;
                    if (pageText.Length > MaxExtractedChars)
                    {
                        throw new InvalidDataException("PDF page exceeds the extracted-text size limit.");
                    }

                    // Marks where this page's output starts in the shared builder, so FinishPage
                    // can slice out just this page.
                    int pageStart = outBuilder.Length;

                    // Checks the cumulative output size, then stores this page's slice with
                    // camel-case headings split and a word count taken as the number of
                    // non-whitespace runs in the raw text.
                    void FinishPage()
                    {
                        if (outBuilder.Length > MaxExtractedChars)
                        {
                            throw new InvalidDataException("PDF exceeds the extracted-text size limit.");
                        }

                        result.Pages.Add(new PdfTextPage
                        {
                            Text = FixCamelCaseHeadings(outBuilder.ToString(pageStart, outBuilder.Length - pageStart)),
                            WordCount = Regex.Matches(pageText, @"\S+").Count
                        });
                    }

                    // Writes the pending rows and clears them: too few rows, too few rows after
                    // near-duplicate rows are dropped, or a column count outside
                    // 2..MaxColumnsForTable all fall back to plain text. Example: four rows where
                    // one later row is three copies of "Total" leaves three rows, which still form
                    // a table.
                    void FlushTableIfAny()
                    {
                        if (currentTable == null || currentTable.Count == 0)
                        {
                            currentTable = null;
                            return;
                        }

                        if (currentTable.Count < MinTableRowsToEmit)
                        {
                            EmitRowsAsPlainText(currentTable, outBuilder);
                            currentTable = null;
                            return;
                        }

                        var kept = new List<List<string>>();
                        for (int i = 0; i < currentTable.Count; i++)
                        {
                            var row = currentTable[i];
                            // The first row is always kept because it becomes the header.
                            if (i == 0 || !IsMostlyDuplicateRow(row))
                            {
                                kept.Add(row);
                            }
                        }

                        if (kept.Count < MinTableRowsToEmit)
                        {
                            EmitRowsAsPlainText(kept, outBuilder);
                            currentTable = null;
                            return;
                        }

                        currentTable = kept;
                        // Rows on one page share one boundary list and so normally have equal
                        // length; padding with nulls covers any shorter row, and EscapeMd turns
                        // those nulls into empty cells.
                        int columns = currentTable.Max(r => r.Count);
                        if (columns < 2 || columns > MaxColumnsForTable)
                        {
                            EmitRowsAsPlainText(currentTable, outBuilder);
                            currentTable = null;
                            return;
                        }

                        foreach (var row in currentTable)
                        {
                            PadTo(row, columns);
                        }

                        var header = currentTable[0].Select(EscapeMd).ToList();
                        // A header of only blank cells is replaced with "Col 1" to "Col n", so the
                        // markdown table still has named columns.
                        if (header.All(string.IsNullOrWhiteSpace))
                        {
                            header = Enumerable.Range(1, columns).Select(n => "Col " + n).ToList();
                        }

                        outBuilder.Append("| ");
                        outBuilder.Append(string.Join(" | ", header));
                        outBuilder.AppendLine(" |");
                        outBuilder.Append("| ");
                        // Markdown separator row, one "---" per column.
                        outBuilder.Append(string.Join(" | ", Enumerable.Repeat("---", columns)));
                        outBuilder.AppendLine(" |");

                        for (int i = 1; i < currentTable.Count; i++)
                        {
                            var cells = currentTable[i].Select(EscapeMd).ToList();
                            outBuilder.Append("| ");
                            outBuilder.Append(string.Join(" | ", cells));
                            outBuilder.AppendLine(" |");
                        }

                        outBuilder.AppendLine();
                        currentTable = null;
                    }

                    // A contents page adds only a blank line but is still recorded as a page with
                    // its word count.
                    if (IsTableOfContentsPage(pageText, pageNumber))
                    {
                        outBuilder.AppendLine();
                        FinishPage();
                        continue;
                    }

                    if (IsDiagramLikePage(page))
                    {
                        outBuilder.AppendLine(BuildDiagramSummary(page, filePath, pageNumber));
                        outBuilder.AppendLine();
                        FinishPage();
                        continue;
                    }

                    // Words are sorted by descending bottom edge, because PDF y coordinates grow
                    // upward; this gives the top-to-bottom order that GroupWordsIntoLines expects.
                    var lines = GroupWordsIntoLines(page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ToList());
                    if (lines.Count == 0)
                    {
                        outBuilder.AppendLine();
                        FinishPage();
                        continue;
                    }

                    // Column boundaries are computed once from every line on the page and applied
                    // to each line.
                    var boundaries = GetColumnBoundaries(lines);
                    foreach (var line in lines)
                    {
                        // At least two boundaries means at least one column start besides 0; a
                        // line joins the table only if it fills two or more cells.
                        if (boundaries.Count >= 2)
                        {
                            var row = GetRowInColumns(line, boundaries);
                            if (row.Count(c => !string.IsNullOrWhiteSpace(c)) >= 2)
                            {
                                currentTable ??= new List<List<string>>();
                                currentTable.Add(row);
                                continue;
                            }
                        }

                        // A line that does not fill two cells ends any pending table, so a table
                        // is always a run of consecutive qualifying lines.
                        FlushTableIfAny();
                        string plain = LineToPlainSmart(line);
                        if (!string.IsNullOrWhiteSpace(plain))
                        {
                            outBuilder.AppendLine(plain);
                        }
                    }

                    FlushTableIfAny();
                    outBuilder.AppendLine();
                    FinishPage();
                }
            }

            // The combined text gets the heading fix again; splitting a lower-upper pair leaves no
            // such pair behind, so lines fixed per page are unchanged.
            result.Text = FixCamelCaseHeadings(outBuilder.ToString());
            return result;
        }

        /// <summary>
        /// Rebuilds a line left to right from de-glued words, then puts spaces at lower-upper,
        /// letter-digit and digit-letter joins. Example: "Model3000X" becomes "Model 3000X" and
        /// then "Model 3000 X".
        /// </summary>
        private static string LineToPlainSmart(List<Word> line)
        {
            if (line == null || line.Count == 0)
            {
                return string.Empty;
            }

            var tokens = new List<string>();
            foreach (var word in line.OrderBy(x => x.BoundingBox.Left))
            {
                string token = DeGlueWordToken(word);
                if (token.Length > 0)
                {
                    tokens.Add(token);
                }
            }

            string text = string.Join(" ", tokens);
            text = Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
            text = Regex.Replace(text, "([A-Za-z])([0-9])", "$1 $2");
            text = Regex.Replace(text, "([0-9])([A-Za-z])", "$1 $2");
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Counts currency symbols followed by a digit and amounts that are either comma-grouped
        /// with optional cents or have exactly two decimals, optionally in parentheses. Three
        /// currency hits or eight amounts mark the page as financial.
        /// </summary>
        private static bool LooksLikeFinancialPage(string pageText)
        {
            if (string.IsNullOrWhiteSpace(pageText))
            {
                return false;
            }

            string normalized = pageText.Replace("\r\n", "\n");
            var currencyRegex = new Regex(@"[\$\€\£]\s*\d", RegexOptions.Compiled);
            var amountRegex = new Regex(@"\(?\d{1,3}(,\d{3})+(\.\d{2})?\)?|\(?\d+\.\d{2}\)?", RegexOptions.Compiled);
            int currencyCount = currencyRegex.Matches(normalized).Count;
            int amountCount = amountRegex.Matches(normalized).Count;
            return currencyCount >= 3 || amountCount >= 8;
        }

        /// <summary>
        /// Checks run in order: blank text is not a contents page; a financial page never is; a
        /// "Table of Contents" phrase, also with its spaces lost, always is. Otherwise five
        /// dotted-leader lines, or one of the first three pages with at least ten numbered lines
        /// and at most 80 lines, qualify. Lines come from splitting on '\n', so text without
        /// newlines counts as one line.
        /// </summary>
        private static bool IsTableOfContentsPage(string pageText, int pageIndex)
        {
            if (string.IsNullOrWhiteSpace(pageText))
            {
                return false;
            }

            if (LooksLikeFinancialPage(pageText))
            {
                return false;
            }

            if (pageText.IndexOf("Table of Contents", StringComparison.OrdinalIgnoreCase) >= 0
                || pageText.IndexOf("Table ofContents", StringComparison.OrdinalIgnoreCase) >= 0
                || pageText.IndexOf("TableofContents", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var lines = pageText.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

            int dottedLeaderCount = 0;
            // Matches lines such as "Introduction ..... 12": three or more dots, optional
            // whitespace, then a page number at the end.
            var dottedLeader = new Regex(@"\.{3,}\s*\d+$");
            foreach (var line in lines)
            {
                if (dottedLeader.IsMatch(line))
                {
                    dottedLeaderCount++;
                }
            }

            if (dottedLeaderCount >= 5)
            {
                return true;
            }

            // pageIndex is 1-based here, and numbered lines look like "2.1 Scope".
            if (pageIndex <= 3
                && lines.Count(l => Regex.IsMatch(l, @"^\d+(\.\d+)*\s+")) >= 10
                && lines.Count <= 80)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a markdown heading from the title, or from the file name without extension when
        /// the title is blank. It adds optional author and date lines ending in two spaces (a
        /// markdown line break), then the file name; the trailing newline is trimmed.
        /// </summary>
        private static string BuildMetadataHeader(PdfDocument doc, string filePath)
        {
            var sb = new StringBuilder();
            var info = doc.Information;
            string? title = info?.Title;
            string? author = info?.Author;
            DateTime? created = TryParsePdfDate(info?.CreationDate);

            string heading = !string.IsNullOrWhiteSpace(title) ? title : Path.GetFileNameWithoutExtension(filePath);
            sb.AppendLine("# " + heading);
            if (!string.IsNullOrWhiteSpace(author))
            {
                sb.AppendLine("**Author:** " + author + "  ");
            }

            if (created.HasValue)
            {
                sb.AppendLine("**Date:** " + created.Value.ToString("yyyy-MM-dd") + "  ");
            }

            sb.AppendLine("**Filename:** " + Path.GetFileName(filePath));
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads PDF dates of the form "D:" followed by YYYYMMDD digits using the first eight
        /// characters. A valid-looking but impossible value such as month 13 makes the DateTime
        /// constructor throw and falls back to DateTime.TryParse; null is returned when both fail.
        /// </summary>
        private static DateTime? TryParsePdfDate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            raw = raw.Trim();
            if (raw.StartsWith("D:", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring(2);
            }

            if (raw.Length >= 8
                && int.TryParse(raw.Substring(0, 4), out int year)
                && int.TryParse(raw.Substring(4, 2), out int month)
                && int.TryParse(raw.Substring(6, 2), out int day))
            {
                try
                {
                    return new DateTime(year, month, day);
                }
                catch
                {
                    // fall through to the general parser
                }
            }

            if (DateTime.TryParse(raw, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Escapes pipes so cell text cannot split a column, flattens line breaks to spaces and
        /// trims; null or empty becomes "".
        /// </summary>
        private static string EscapeMd(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            return s.Replace("|", "\\|").Replace("\r\n", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Appends default values (null for strings) until the list reaches len; longer lists are
        /// left alone.
        /// </summary>
        private static void PadTo<T>(List<T> list, int len)
        {
            while (list.Count < len)
            {
                list.Add(default!);
            }
        }

        /// <summary>
        /// Writes each row on one line with blank cells dropped and repeated identical cells
        /// merged, e.g. ["A","A","B"] gives "A B"; rows with nothing left are skipped.
        /// </summary>
        private static void EmitRowsAsPlainText(IEnumerable<List<string>> rows, StringBuilder outBuilder)
        {
            foreach (var row in rows)
            {
                string line = string.Join(" ", row.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct());
                if (!string.IsNullOrWhiteSpace(line))
                {
                    outBuilder.AppendLine(line);
                }
            }
        }

        /// <summary>
        /// Expects words sorted top to bottom. A new line starts whenever a word's bottom is more
        /// than Tolerance from the bottom of the word that opened the current line; the starting
        /// value of double.MinValue makes the first word open a line. Each finished line is sorted
        /// left to right.
        /// </summary>
        private static List<List<Word>> GroupWordsIntoLines(List<Word> words)
        {
            var lines = new List<List<Word>>();
            var current = new List<Word>();
            double currentBottom = double.MinValue;

            foreach (var word in words)
            {
                if (Math.Abs(word.BoundingBox.Bottom - currentBottom) > Tolerance)
                {
                    if (current.Count > 0)
                    {
                        lines.Add(current.OrderBy(x => x.BoundingBox.Left).ToList());
                    }

                    current = new List<Word> { word };
                    currentBottom = word.BoundingBox.Bottom;
                }
                else
                {
                    current.Add(word);
                }
            }

            if (current.Count > 0)
            {
                lines.Add(current.OrderBy(x => x.BoundingBox.Left).ToList());
            }

            return lines;
        }

        /// <summary>
        /// Collects the left edge of every word except the first on each line, buckets the edges to
        /// the nearest 30 units, and uses each bucket's average as a column start, sorted
        /// ascending. Example: edges 118, 122 and 241 fall into buckets 120 and 240, giving 120 and
        /// 241, and then 0 is prepended.
        /// </summary>
        private static List<double> GetColumnBoundaries(List<List<Word>> lines)
        {
            var starts = new List<double>();
            foreach (var line in lines)
            {
                for (int i = 1; i < line.Count; i++)
                {
                    starts.Add(line[i].BoundingBox.Left);
                }
            }

            if (starts.Count == 0)
            {
                return new List<double>();
            }

            double bucket = 30d;
            var boundaries = starts
                .GroupBy(x => Math.Round(x / bucket) * bucket)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Average())
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            // A leading 0 boundary gives column 0 to words left of the first detected start, such
            // as the first word of each line.
            if (boundaries.Count == 0 || boundaries[0] > 1d)
            {
                boundaries.Insert(0, 0d);
            }

            return boundaries;
        }

        /// <summary>
        /// Treats a page as a diagram when its text is under 400 characters and its words are
        /// scattered. Scatter is the count of distinct 10-unit left positions times the count of
        /// distinct 10-unit bottom positions. Example: 15 x positions times 14 y positions is 210,
        /// which exceeds 200.
        /// </summary>
        private static bool IsDiagramLikePage(Page page)
        {
            var words = page.GetWords().ToList();
            if (words.Count == 0)
            {
                return false;
            }

            int textLength = page.Text == null ? 0 : page.Text.Length;
            if (textLength > 1200)
            {
                return false;
            }

            double bucket = 10d;
            int distinctX = words.Select(w => Math.Round(w.BoundingBox.Left / bucket) * bucket).Distinct().Count();
            int distinctY = words.Select(w => Math.Round(w.BoundingBox.Bottom / bucket) * bucket).Distinct().Count();
            int spread = distinctX * distinctY;
            return textLength < 400 && spread > 200;
        }

        /// <summary>
        /// Splits the page text on characters outside letters, digits and _/+.-, drops
        /// one-character tokens and outer dots, and counts tokens case-insensitively, skipping stop
        /// words. The 16 most frequent tokens, ties broken alphabetically, become the label list.
        /// If every token was a stop word, the first eight tokens are used instead, and the "labels
        /// unreadable" placeholder covers pages with no tokens.
        /// </summary>
        private static string BuildDiagramSummary(Page page, string filePath, int pageIndex)
        {
            var tokens = Regex.Split(page.Text ?? string.Empty, "[^A-Za-z0-9_/+.-]+")
                .Select(t => t.Trim())
                .Where(t => t.Length > 1)
                .Select(t => t.Trim('.'))
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();

            if (tokens.Count == 0)
            {
                tokens.Add("labels unreadable");
            }

            var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "page", "diagram", "block", "wiring", "starterkit", "ecog", "ul", "the", "and", "or", "of", "to"
            };

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in tokens)
            {
                if (stopWords.Contains(token))
                {
                    continue;
                }

                if (!counts.TryGetValue(token, out int count))
                {
                    count = 0;
                }

                counts[token] = count + 1;
            }

            var labels = counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .Take(16)
                .Select(kv => kv.Key)
                .ToList();

            if (labels.Count == 0)
            {
                labels.AddRange(tokens.Take(8));
            }

            string name = Path.GetFileNameWithoutExtension(filePath).Replace('_', ' ').Trim();
            var sb = new StringBuilder();
            sb.AppendLine("[Diagram page " + pageIndex + "] " + name);
            sb.AppendLine();
            sb.AppendLine("Main labels / components visible in the diagram:");
            foreach (var label in labels.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine("- " + label);
            }

            sb.AppendLine();
            sb.AppendLine("(For exact wiring / physical layout, refer to the original PDF diagram.)");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Gives one cell per boundary and places each word in the last column whose boundary minus
        /// Tolerance lies left of the word; the scan stops at the first boundary it fails, so
        /// boundaries must be ascending. Example: with [0, 120, 241], left 116 is past 114 and goes
        /// to column 1, while left 100 stays in column 0.
        /// </summary>
        private static List<string> GetRowInColumns(List<Word> line, List<double> boundaries)
        {
            var cells = new List<StringBuilder>();
            for (int i = 0; i < boundaries.Count; i++)
            {
                cells.Add(new StringBuilder());
            }

            foreach (var word in line)
            {
                int column = 0;
                for (int i = 1; i < boundaries.Count; i++)
                {
                    if (!(word.BoundingBox.Left > boundaries[i] - Tolerance))
                    {
                        break;
                    }

                    column = i;
                }

                string token = DeGlueWordToken(word);
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                if (cells[column].Length > 0)
                {
                    cells[column].Append(' ');
                }

                cells[column].Append(token);
            }

            return cells.Select(sb => sb.ToString().Trim()).ToList();
        }

        /// <summary>
        /// Rebuilds a word from its glyphs sorted by left edge, putting spaces where the gap is
        /// wide. It uses only the first character of each glyph's value and returns the trimmed
        /// word text when there are fewer than two glyphs.
        /// </summary>
        private static string DeGlueWordToken(Word w)
        {
            string text = (w.Text ?? string.Empty).Trim();
            if (w.Letters == null || w.Letters.Count == 0)
            {
                return text;
            }

            var letters = w.Letters.OrderBy(l => l.GlyphRectangle.Left).ToList();
            if (letters.Count <= 1)
            {
                return text;
            }

            double averageHeight = letters.Average(l => Math.Abs(l.GlyphRectangle.Top - l.GlyphRectangle.Bottom));

            static char FirstChar(string? value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return '\0';
                }

                return value[0];
            }

            // Floor of 7% of the average glyph height for the split threshold, and 25% of it when
            // no glyphs have a positive gap between them.
            double minGap = averageHeight * 0.07;
            double fallbackGap = averageHeight * 0.25;

            var gaps = new List<double>();
            for (int i = 1; i < letters.Count; i++)
            {
                double gap = letters[i].GlyphRectangle.Left - letters[i - 1].GlyphRectangle.Right;
                if (gap > 0d)
                {
                    gaps.Add(gap);
                }
            }

            double threshold;
            if (gaps.Count > 0)
            {
                gaps.Sort();
                // Threshold is 2.2 times the median positive gap, taking the upper middle value
                // for even counts. Example: gaps 0.5, 0.6, 0.6 and 3.0 give 0.6 * 2.2 = 1.32, so
                // only the 3.0 gap becomes a space.
                threshold = gaps[gaps.Count / 2] * 2.2;
            }
            else
            {
                threshold = fallbackGap;
            }

            threshold = Math.Max(threshold, minGap);

            var sb = new StringBuilder();
            char first = FirstChar(letters[0].Value);
            if (first != '\0')
            {
                sb.Append(first);
            }

            for (int i = 1; i < letters.Count; i++)
            {
                var current = letters[i];
                var previous = letters[i - 1];
                char ch = FirstChar(current.Value);
                if (ch == '\0')
                {
                    continue;
                }

                double gap = current.GlyphRectangle.Left - previous.GlyphRectangle.Right;
                bool addSpace = gap > threshold;
                if (sb.Length > 0)
                {
                    char last = sb[sb.Length - 1];
                    // Between two digits the gap must exceed twice the threshold, which keeps
                    // numbers together; lower-upper and letter-digit joins always get a space.
                    if (char.IsDigit(last) && char.IsDigit(ch))
                    {
                        addSpace = gap > threshold * 2d;
                    }
                    else if (!addSpace
                             && ((char.IsLower(last) && char.IsUpper(ch))
                                 || (char.IsLetter(last) && char.IsDigit(ch))
                                 || (char.IsDigit(last) && char.IsLetter(ch))))
                    {
                        addSpace = true;
                    }
                }

                if (addSpace)
                {
                    sb.Append(' ');
                }

                sb.Append(ch);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Treats a row as a near-duplicate when it has at most one non-blank cell, or when at
        /// least 80% of its non-blank cells (rounded up) equal the first one, ignoring case.
        /// Example: four of five matching needs ceil(4.0) = 4 and passes, while two of three needs
        /// ceil(2.4) = 3 and fails.
        /// </summary>
        private static bool IsMostlyDuplicateRow(List<string> row)
        {
            var cells = row.Select(c => (c ?? string.Empty).Trim()).Where(c => c.Length > 0).ToList();
            if (cells.Count <= 1)
            {
                return true;
            }

            string first = cells[0];
            return cells.Count(c => string.Equals(c, first, StringComparison.OrdinalIgnoreCase))
                   >= (int)Math.Ceiling(cells.Count * 0.8);
        }

        /// <summary>
        /// Splits lower-upper joins, e.g. "GettingStarted" to "Getting Started", only on short
        /// lines: at most 80 trimmed characters, at most ten spaces, and not starting with "|", so
        /// markdown table rows are untouched. The lines are rejoined with Environment.NewLine, so
        /// the output always uses the platform line ending.
        /// </summary>
        private static string FixCamelCaseHeadings(string text)
        {
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string trimmed = line.Trim();
                if (!string.IsNullOrEmpty(trimmed)
                    && !trimmed.StartsWith("|")
                    && trimmed.Length <= 80
                    && trimmed.Count(c => c == ' ') <= 10)
                {
                    lines[i] = Regex.Replace(line, "([a-z])([A-Z])", "$1 $2");
                }
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
