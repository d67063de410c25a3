/*
 * Counts how many tokens match each of four fixed keyword lists and returns the names of up to
 * three topics with the most hits, highest count first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PDFExtractor;
internal class TopicDetector
{
    public Dictionary<string, List<string>> TopicKeywords { get; } =
    new()
    {
        { "Finance", new List<string>{"budget","investment","revenue","tax","yield","profit"} },
        { "Technology", new List<string>{"software","cloud","data","AI","algorithm","code"} },
        { "Healthcare", new List<string>{"treatment","disease","patient","medical","diagnosis","therapy"} },
        { "Marketing", new List<string>{"branding","campaign","advertising","conversion","promotion","content"} }
    };

    public List<string> DetectTopics(List<string> tokens)
    {
        var results = new Dictionary<string, int>();

        foreach (var kvp in TopicKeywords)
        {
            var topic = kvp.Key;
            var keywords = kvp.Value;
            int count = 0;

            foreach (var t in tokens)
            {
                // List.Contains uses ordinal string equality, so matching is case-sensitive:
                // "budget" counts but "Budget" does not, and only "AI" matches that keyword.
                if (keywords.Contains(t)) count++;
            }

            // Topics with no hits are left out, so a token list with no keywords returns an empty
            // list.
            if (count > 0)
                results[topic] = count;
        }

        var sorted = results
            .OrderByDescending(kvp => kvp.Value)
            .Take(3)
            .Select(kvp => kvp.Key)
            .ToList();

        return sorted;
    }

}
