using System.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace PDFExtractor
{
    internal class PdfTextCleaner
    {
        /// <summary>
        /// Cleans up PDF text by removing weird spacing, fixing glued words, etc.
        /// </summary>        
        public static string CleanPdfText(string input, SpellHelper spell)
        {
            // 1) Replace all whitespace with single space, then split to tokens.
            var tokens = Regex.Replace(input, @"\s+", " ").Split(' ').ToList();

            // 2) Fix known overspaced words, such as "g r o c e r y" or "v e n d o r".
            tokens = FixOverspacedWords(tokens, spell);

            // 3) Fix glued words.
            tokens = FixGluedWords(tokens, spell);

            // 4) Rejoin with a single space.
            return string.Join(" ", tokens);
        }
        private static bool IsProbablyEnglishWord(string token,SpellHelper spell)
        {
            var lower = token.ToLowerInvariant();
            // Single letters are never treated as words, so the split pass never cuts off a
            // one-letter piece such as "a" or "I".
            if (lower.Length <= 1) return false;
            if (token.Any(char.IsDigit)) return false;
            // Any non-ASCII character rejects the token, so accented words are never fused or
            // split.
            if (token.Any(c => c > 127)) return false;
            return spell.IsWord(lower);
        }

        /// <summary>
        /// Returns true for tokens the glue-splitter must leave alone: blank, containing digits,
        /// containing umlauts or ß, or all capitals of two or more characters.
        /// </summary>
        private static bool LooksLikeNameOrAddress(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return true;
            if (token.Any(char.IsDigit))
            {
                return true;
            }

            // Accented characters or German umlauts should not be treated as words.
            if (token.IndexOfAny(new[] { 'ä', 'ö', 'ü', 'Ä', 'Ö', 'Ü', 'ß' }) >= 0)
                return true;

            // If the token is all caps, treat as a name/location.
            if (token.Length > 1 && token.All(char.IsUpper)) return true;

            return false;
        }
        /// <summary>
        /// Fuses runs of two or more tokens of one or two letters each, and only when the joined
        /// text is a dictionary word and not every token is one already. For example
        /// "g r o c e r y" becomes "grocery", while "be at" stays apart.
        /// </summary>
        public static List<string> FixOverspacedWords(List<string> tokens, SpellHelper spell)
        {
            var newTokens = new List<string>();
            int i = 0;
            while (i < tokens.Count)
            {
                int start = i;
                int j = i;
                while (j < tokens.Count &&
                       tokens[j].Length <= 2 &&
                       IsLetters(tokens[j]))
                {
                    j++;
                }

                // A run of one token is never fused. If the whole run is not a word, only its
                // first token is emitted and the scan restarts one token later, so shorter runs
                // are never tried.
                if (j - start >= 2 &&
                    !tokens.GetRange(start, j - start).All(t => IsProbablyEnglishWord(t, spell)))
                {
                    var fused = string.Concat(tokens.GetRange(start, j - start));
                    if (IsProbablyEnglishWord(fused, spell))
                    {
                        newTokens.Add(fused);
                        i = j;
                        continue;
                    }
                }

                newTokens.Add(tokens[i]);
                i++;
            }
            return newTokens;
        }

        private static bool IsLetters(string s)
        {
            return s.All(char.IsLetter);
        }
        /// <summary>
        /// Splits a token into two dictionary words at the first position where both halves match.
        /// Only one split per token is made, so three glued words stay glued.
        /// </summary>
        public static List<string> FixGluedWords(List<string> tokens, SpellHelper spell)
        {
            var result = new List<string>();

            foreach (var t in tokens)
            {
                // No lowercasing happens here; IsProbablyEnglishWord and IsWord compare
                // case-insensitively, so the split pieces keep the token's original case.
                var lower = t;
                if (LooksLikeNameOrAddress(t))
                {
                    // Skip city/person names, address fragments, etc.
                    result.Add(t);
                    continue;
                }

                // If it's completely fine in dictionary, keep as is
                if (IsProbablyEnglishWord(lower, spell))
                {
                    result.Add(t);
                    continue;
                }

                bool didSplit = false;
                // Splitting starts at the shortest left part, so the earliest valid cut wins. For
                // example, "abc" with "a" and "bc" in the dictionary would split as "a" + "bc",
                // even if "ab" + "c" is also valid.
                for (int i = 1; i < lower.Length; i++)
                {
                    var left = lower.Substring(0, i);
                    var right = lower.Substring(i);

                    if (IsProbablyEnglishWord(left, spell)
                        && IsProbablyEnglishWord(right, spell))
                    {
                        result.Add(left);
                        result.Add(right);
                        didSplit = true;
                        break;
                    }
                }

                if (!didSplit)
                {
                    result.Add(t);
                }
            }

            return result;
        }
    }
}
