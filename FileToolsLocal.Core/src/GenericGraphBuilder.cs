/*
 * Builds a graph of entity and section nodes from plain or Markdown-like text without domain
 * knowledge. Build first splits the text into paragraph, table-row and section-header contexts. It
 * then counts runs of capitalised, all-caps or digit-bearing tokens as candidate entities and
 * keeps the highest-ranked ones. Finally it scans each non-header context for those entities by
 * substring, emitting co_occurs edges between entities and in_section edges from sections to
 * entities. Every node id is the document id plus a normalised label, and edges are gathered in a
 * set so a repeated edge appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public static class GenericGraphBuilder
{
    /// <summary>
    /// Graph vertex; Build sets Kind to "entity" or "section" and Id to docId plus the normalised
    /// label.
    /// </summary>
    public class Node
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Kind { get; set; } // "entity", "section"
    }

    /// <summary>
    /// co_occurs edges hold their two ids in ordinal order; in_section edges run from a section to
    /// an entity.
    /// </summary>
    public class Edge
    {
        public string FromId { get; set; }
        public string ToId { get; set; }
        public string Relation { get; set; } // "co_occurs", etc.
    }

    public class GraphResult
    {
        public List<Node> Nodes { get; set; }
        public List<Edge> Edges { get; set; }

        public GraphResult(List<Node> nodes, List<Edge> edges)
        {
            Nodes = nodes;
            Edges = edges;
        }
    }

    /// <summary>
    /// Very simple, generic, domain-agnostic entity & relationship extractor.
    /// Uses capitalized phrases as entities and co-occurrence as edges.
    /// </summary>
    public static GraphResult Build(string docId, string text, int maxEntitiesPerDoc = 128)
    {
        // 1) Segment into lines/paragraphs, detect simple sections
        var contexts = SegmentIntoContexts(text);

        // 2) Extract candidate entities (greedy, NER-lite heuristic)
        var entities = ExtractEntityCandidates(contexts
            .ConvertAll(c => c.Text))
            .OrderByDescending(c => c.Count)
            .ThenByDescending(c => c.Text.Length)
            .Take(maxEntitiesPerDoc)
            .Select(c => c.Text)
            .ToList();

        // Keyed by node id, so labels that normalise to the same id share one entry and the later
        // assignment replaces the earlier node.
        var nodes = new Dictionary<string, Node>(); // id -> node
        // Tuple compares by value, so adding the same (from, to, relation) again is ignored.
        var edgesSet = new HashSet<Tuple<string, string, string>>(); // (fromId, toId, relation)

        // 3) Create entity nodes
        foreach (var entity in entities)
        {
            // entities is ranked by occurrence count, with longer text breaking ties, and holds at
            // most maxEntitiesPerDoc items.
            var entityId = MakeNodeId(docId, entity);
            nodes[entityId] = new Node
            {
                Id = entityId,
                Label = entity,
                Kind = "entity"
            };
        }

        // 4) Create section nodes from captured section labels
        var sectionLabels = contexts
            .FindAll(c => c.Type == ContextType.SectionHeader)
            .ConvertAll(c => c.SectionLabel)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Case-insensitive so a context finds its section node whatever casing a repeated header
        // used.
        var sectionNameToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sectionLabel in sectionLabels)
        {
            // The prefix keeps section ids apart from same-named entities: header "Intro" gives
            // "doc:section_intro", while entity "Intro" gives "doc:intro".
            var sectionNodeId = MakeNodeId(docId, "section:" + sectionLabel);
            sectionNameToId[sectionLabel] = sectionNodeId;

            nodes[sectionNodeId] = new Node
            {
                Id = sectionNodeId,
                Label = sectionLabel,
                Kind = "section"
            };
        }

        // 5) Entity–entity co-occurrence edges
        foreach (var ctx in contexts.Where(c => c.Type != ContextType.SectionHeader))
        {
            // Header contexts are skipped here, but their text was still counted when ranking
            // entities.
            var entitiesInCtx = FindEntitiesInText(ctx.Text, entities);

            // edges among pairs of entities that co-occur
            for (int i = 0; i < entitiesInCtx.Count; i++)
            {
                // j starts at i+1 so each unordered pair in a context is visited once.
                for (int j = i + 1; j < entitiesInCtx.Count; j++)
                {
                    var fromId = MakeNodeId(docId, entitiesInCtx[i]);
                    var toId = MakeNodeId(docId, entitiesInCtx[j]);
                    // Canonical order makes A-B and B-A the same set key, so each co-occurring
                    // pair yields one edge.
                    var key = SortPair(fromId, toId);
                    edgesSet.Add(Tuple.Create(key.Item1, key.Item2, "co_occurs"));
                }
            }

            // edges from section -> entity
            if (!string.IsNullOrWhiteSpace(ctx.SectionLabel) &&
                sectionNameToId.TryGetValue(ctx.SectionLabel, out var sectionId))
            {
                // Every entity found in a context under a known section gets an edge from that
                // section's node; this direction is not sorted.
                foreach (var entity in entitiesInCtx)
                {
                    var entityId = MakeNodeId(docId, entity);
                    edgesSet.Add(Tuple.Create(sectionId, entityId, "in_section"));
                }
            }
        }

        // HashSet enumeration order is unspecified, so edge order should not be relied on.
        var outEdges = edgesSet
            .Select(e => new Edge
            {
                FromId = e.Item1,
                ToId = e.Item2,
                Relation = e.Item3
            })
            .ToList();

        return new GraphResult(nodes.Values.ToList(), outEdges);
    }

    private enum ContextType
    {
        Paragraph,
        TableRow,
        SectionHeader
    }

    private class TextContext
    {
        public string Text { get; set; }
        public ContextType Type { get; set; }
        public string SectionLabel { get; set; } // e.g., heading above this line

        public TextContext(string text, ContextType type, string sectionLabel)
        {
            Text = text;
            Type = type;
            SectionLabel = sectionLabel;
        }
    }

    /// <summary>
    /// Requires non-null text. Blank lines end a paragraph, and consecutive plain lines are joined
    /// with spaces into one Paragraph. Each header or table row is its own context, tagged with the
    /// most recent header label, or null before the first header.
    /// </summary>
    private static List<TextContext> SegmentIntoContexts(string text)
    {
        var result = new List<TextContext>();

        var lines = text
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(l => l.TrimEnd())
            .ToArray();

        string currentSection = null;
        var paragraphBuffer = new List<string>();

        // Closes over result, paragraphBuffer and currentSection, so a paragraph takes the section
        // in force when it is flushed; it must run before currentSection changes.
        void FlushParagraph()
        {
            if (paragraphBuffer.Count == 0) return;
            var para = string.Join(" ", paragraphBuffer).Trim();
            if (!string.IsNullOrWhiteSpace(para))
            {
                result.Add(new TextContext(para, ContextType.Paragraph, currentSection));
            }
            paragraphBuffer.Clear();
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                FlushParagraph();
                continue;
            }

            bool isTableRow = line.StartsWith("|") && line.Contains("|");

            // The header check comes before the table-row check, so a row like "| ID | NAME |" is
            // taken as a header, since all its letters are uppercase, and its label keeps the
            // pipes.
            if (IsSectionHeaderLine(line, out var sectionLabel))
            {
                FlushParagraph();
                currentSection = sectionLabel;
                result.Add(new TextContext(sectionLabel, ContextType.SectionHeader, sectionLabel));
            }
            else if (isTableRow)
            {
                FlushParagraph();
                var cells = ParseMarkdownTableRow(line);
                // Empty cells are dropped; a separator row "|---|---|" still yields the context
                // "--- ---".
                var cellJoined = string.Join(" ", cells.Where(c => !string.IsNullOrWhiteSpace(c)));
                if (!string.IsNullOrWhiteSpace(cellJoined))
                {
                    result.Add(new TextContext(cellJoined, ContextType.TableRow, currentSection));
                }
            }
            else
            {
                paragraphBuffer.Add(line);
            }
        }

        // Flushes a paragraph still open when the text ends without a blank line.
        FlushParagraph();

        return result;
    }

    /// <summary>
    /// Detect common section header styles:
    /// - "# Heading"
    /// - "## Heading"
    /// - "ALL CAPS SHORT TITLE"
    /// </summary>
    private static bool IsSectionHeaderLine(string line, out string sectionLabel)
    {
        sectionLabel = null;
        var trimmed = line.Trim();

        // A line of hashes only, like "###", falls through here and then fails the length test
        // below.
        if (trimmed.StartsWith("#"))
        {
            var withoutHashes = trimmed.TrimStart('#').Trim();
            if (!string.IsNullOrWhiteSpace(withoutHashes))
            {
                sectionLabel = withoutHashes;
                return true;
            }
        }

        var text = trimmed.Trim('#').Trim();
        if (text.Length > 0 && text.Length <= 60)
        {
            var letters = text.Where(char.IsLetter).ToArray();
            if (letters.Length > 0)
            {
                // Example: "TEAM Stats" has 5 uppercase of 9 letters, about 0.56, so it is not a
                // header, while "FAQ" is; lines with no letters never match.
                double upperRatio = (double)letters.Count(char.IsUpper) / letters.Length;
                bool allCaps = upperRatio > 0.7;
                if (allCaps)
                {
                    sectionLabel = text;
                    return true;
                }
            }
        }

        return false;
    }

    private static List<string> ParseMarkdownTableRow(string line)
    {
        // Outer pipes are trimmed before splitting, so "| A |  | B |" gives "A", "" and "B".
        return line.Trim()
            .Trim('|')
            .Split('|')
            .Select(p => p.Trim())
            .ToList();
    }

    private class EntityCandidate
    {
        public string Text { get; set; }
        public int Count { get; set; }

        public EntityCandidate(string text, int count)
        {
            Text = text;
            Count = count;
        }
    }

    /// <summary>
    /// Counts every phrase occurrence across all contexts case-insensitively; a key keeps the
    /// casing of its first occurrence, so "NASA" and "Nasa" add to one candidate.
    /// </summary>
    private static List<EntityCandidate> ExtractEntityCandidates(IEnumerable<string> texts)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in texts)
        {
            foreach (var phrase in ExtractPhrasesFromLine(t))
            {
                if (counts.TryGetValue(phrase, out var c))
                    counts[phrase] = c + 1;
                else
                    counts[phrase] = 1;
            }
        }

        var list = new List<EntityCandidate>();
        foreach (var kv in counts)
            list.Add(new EntityCandidate(kv.Key, kv.Value));

        return list;
    }

    private class Tok
    {
        public string Original { get; set; }
        public string Clean { get; set; }
    }

    /// <summary>
    /// Groups maximal runs of interesting tokens into phrases, and any other token ends the run.
    /// Example: "Met John Smith at Acme HQ today" gives "Met John Smith" and "Acme HQ", since "at"
    /// is a stopword and "today" is lowercase.
    /// </summary>
    private static List<string> ExtractPhrasesFromLine(string line)
    {
        var tokens = Tokenize(line);
        var phrases = new List<string>();
        var current = new List<string>();

        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (IsInterestingToken(t))
            {
                current.Add(t.Original);
            }
            else
            {
                if (current.Count > 0)
                {
                    var phraseText = string.Join(" ", current).Trim();
                    if (IsValidPhrase(phraseText))
                        phrases.Add(phraseText);
                    current.Clear();
                }
            }
        }

        // Closes a run that reaches the end of the line.
        if (current.Count > 0)
        {
            var phraseText = string.Join(" ", current).Trim();
            if (IsValidPhrase(phraseText))
                phrases.Add(phraseText);
        }

        return phrases;
    }

    private static List<Tok> Tokenize(string line)
    {
        // Splits on spaces and tabs only, so punctuation inside a token stays.
        var rawTokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var tokens = new List<Tok>();
        foreach (var raw in rawTokens)
        {
            // Strips the listed punctuation from both ends only: "U.S." becomes "U.S" and "(42),"
            // becomes "42"; a token made only of such punctuation is dropped.
            var clean = raw.Trim().Trim(',', '.', ';', ':', '(', ')', '[', ']', '{', '}', '"', '\'', '!');
            if (clean.Length == 0) continue;

            tokens.Add(new Tok
            {
                Original = clean,
                Clean = clean
            });
        }
        return tokens;
    }

    /// <summary>
    /// Case-insensitive; besides function words it lists words such as "page" and "date", which
    /// block both single tokens and whole phrases.
    /// </summary>
    private static readonly HashSet<string> Stopwords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "of", "and", "or", "to", "in", "on", "for", "by", "with",
        "as", "at", "is", "are", "was", "were", "be", "this", "that", "these", "those",
        "from", "into", "page", "file", "name", "description", "created", "date"
    };

    /// <summary>
    /// A non-stopword token of 2 to 40 chars counts if its letters are all uppercase, its first
    /// char is uppercase, or it holds a digit, "/" or "-". So "NASA", "Paris", "v2", "3/4" and
    /// "well-known" pass, while "river" and one-char tokens such as "I" do not.
    /// </summary>
    private static bool IsInterestingToken(Tok t)
    {
        var s = t.Clean;
        if (s.Length < 2 || s.Length > 40) return false;

        if (Stopwords.Contains(s)) return false;

        bool hasDigit = false;
        bool hasLetter = false;

        foreach (var ch in s)
        {
            if (char.IsDigit(ch)) hasDigit = true;
            if (char.IsLetter(ch)) hasLetter = true;
        }

        if (hasLetter)
        {
            if (s.Where(char.IsLetter).All(char.IsUpper))
                return true;
        }

        if (char.IsUpper(s[0]))
            return true;

        if (hasDigit || s.Contains('/') || s.Contains('-'))
            return true;

        return false;
    }

    /// <summary>
    /// Rejects blank, one-char and stopword phrases.
    /// </summary>
    private static bool IsValidPhrase(string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase))
            return false;

        var trimmed = phrase.Trim();
        if (trimmed.Length < 2)
            return false;

        if (Stopwords.Contains(trimmed))
            return false;

        return true;
    }

    private static List<string> FindEntitiesInText(string text, List<string> entities)
    {
        var found = new List<string>();
        foreach (var entity in entities)
        {
            // A case-insensitive substring test with no word boundaries, so entity "Ann" is also
            // found in "Annual Report".
            if (text.IndexOf(entity, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                found.Add(entity);
            }
        }
        // Results keep the ranking order of the entity list.
        return found
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string MakeNodeId(string docId, string label)
    {
        // Lowercases, collapses each run of non-letter, non-digit chars into one underscore and
        // trims edge underscores: "New York, NY" with docId "doc1" gives "doc1:new_york_ny".
        var safe = Regex.Replace(label.ToLowerInvariant(), @"[^\p{L}\p{N}]+", "_").Trim('_');
        // When nothing alphanumeric remains, each char's code as four hex digits is used instead,
        // so "--" gives "x002d002d".
        if (string.IsNullOrEmpty(safe))
            safe = "x" + string.Concat(label.Select(ch => ((int)ch).ToString("x4")));
        return docId + ":" + safe;
    }

    private static Tuple<string, string> SortPair(string a, string b)
    {
        // Smaller id first by ordinal comparison, so the result does not depend on argument order.
        if (string.CompareOrdinal(a, b) > 0)
            return Tuple.Create(b, a);
        return Tuple.Create(a, b);
    }
}
