/*
 * Checks words against a plain word list that is loaded into memory once, and suggests close
 * matches. LoadDictionary keeps the first token of each line when it contains only letters,
 * apostrophes or hyphens. IsWord and Suggestions trim and lowercase their input before using the
 * set. Suggestions ranks candidates by the edit distance from LevenshteinDistance.
 */
namespace PDFExtractor;

using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.IO.Compression;

public sealed class SpellHelper : IDisposable
{
    private readonly HashSet<string> _words;

    public SpellHelper(string dictionaryPath)
    {
        _words = LoadDictionary(dictionaryPath);
    }

    public SpellHelper(string affPath, string dicPath)
        : this(dicPath)
    {
    }

    public bool IsWord(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return false;
        }

        return _words.Contains(word.Trim().ToLowerInvariant());
    }

    public List<string> Suggestions(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return [];
        }

        var lower = word.Trim().ToLowerInvariant();
        // Scans every word on each call. It keeps words longer than two letters whose length is
        // within two of the input, ranks them by distance and then alphabetically, and returns at
        // most eight.
        return _words
            .Where(candidate => candidate.Length > 2 && Math.Abs(candidate.Length - lower.Length) <= 2)
            .OrderBy(candidate => LevenshteinDistance(candidate, lower))
            .ThenBy(candidate => candidate)
            .Take(8)
            .ToList();
    }

    public void Dispose()
    {
    }

    private static HashSet<string> LoadDictionary(string dictionaryPath)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing file gives an empty set, so IsWord then returns false for every word.
        if (!File.Exists(dictionaryPath))
        {
            return result;
        }

        foreach (var rawLine in File.ReadLines(dictionaryPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            // Only the first field counts: a line such as "apple,5" or "apple 12" yields "apple".
            var token = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries)[0];
            if (token.Length == 0)
                continue;

            // Tokens with digits or other punctuation are skipped rather than rejected with an
            // error.
            if (!token.All(c =>
                char.IsLetter(c) || c == '\'' || c == '-'))
            {
                continue;
            }

            result.Add(token.ToLowerInvariant());
        }

        return result;
    }

    private static int LevenshteinDistance(string left, string right)
    {
        var matrix = new int[left.Length + 1, right.Length + 1];
        for (var i = 0; i <= left.Length; i++)
            matrix[i, 0] = i;
        for (var j = 0; j <= right.Length; j++)
            matrix[0, j] = j;

        for (var i = 1; i <= left.Length; i++)
        {
            for (var j = 1; j <= right.Length; j++)
            {
                // Each cell takes the cheapest of a deletion, an insertion or a substitution. For
                // example, "cat" and "cut" give 1, and "cat" and "cart" give 1.
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[left.Length, right.Length];
    }
}
