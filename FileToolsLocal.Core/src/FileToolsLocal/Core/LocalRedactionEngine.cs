/*
 * Scans text with an ordered list of regular-expression rules, keeps each match that passes its
 * rule's extra check and overlaps no span kept earlier, then rebuilds the text with category
 * placeholders in place of the kept spans. RedactAsync moves the work to the thread pool. Redact
 * validates terms and limits, builds the rule list from the settings, collects spans, writes
 * findings in text order, and finally compares the settings fingerprint with the one read at the
 * start. The digit-count, Luhn and IBAN helpers reject pattern matches that only look right.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FileToolsLocal.Core;

/// <summary>Where protected projects keep the raw text of redacted artifacts for review.</summary>
public static class RedactionPolicy
{
    public const string Folder = FenviTiaDefaults.ProjectFolderName + "/redaction-review";
}

public static class LocalRedactionFailure
{
    /// <summary>
    /// The same enum value the engine throws when the settings change during a scan, under a
    /// shorter name.
    /// </summary>
    public const LocalRedactionFailureReason PolicyChanged = LocalRedactionFailureReason.PolicyChanged;
}

/// <summary>
/// Finds sensitive information on this computer and replaces it with a category placeholder such
/// as [EMAIL]. Categories follow the settings: SSNs, phone numbers, emails, secrets (keys, tokens,
/// private keys), account numbers, and the project's protected terms. Finding positions refer to
/// the input text; findings whose id is in the skip set are reported as ignored and left as they
/// are.
/// </summary>
public sealed class LocalRedactionEngine
{
    /// <summary>
    /// Hard limits: 64 × 1024 × 1024 = 67,108,864 characters of input, 200,000 kept findings, and
    /// 10,000 protected terms of up to 1,000 characters each; going past any of them throws a
    /// LocalRedactionException instead of returning a partial result.
    /// </summary>
    public const int MaxInputChars = 64 * 1024 * 1024;
    public const int MaxFindings = 200_000;
    public const int MaxProtectedTerms = 10_000;
    public const int MaxProtectedTermChars = 1_000;
    /// <summary>
    /// Applies to every pattern built here, MarkerLine included; a match attempt that runs longer
    /// raises RegexMatchTimeoutException, which Redact turns into DetectorTimedOut.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Check runs on the matched value after the pattern succeeds and can reject it; a non-empty
    /// Group names the capture that becomes the finding, so a label such as 'SSN:' stays in the
    /// text and only the number is replaced.
    /// </summary>
    private sealed record Rule(string Category, string RuleId, Regex Pattern, string Confidence, bool NeedsReview, string Reason, Func<string, bool>? Check = null, string Group = "");

    /// <summary>
    /// Matches a run of capital letters ending in BOUNDARY with a blank line on each side; Redact
    /// refuses a private-key match that contains one.
    /// </summary>
    private static readonly Regex MarkerLine = new(@"\n\n[A-Z]+BOUNDARY\n\n", RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout);

    private static Regex R(string pattern, RegexOptions options = RegexOptions.None)
        => new(pattern, options | RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// The unlabelled form needs the same separator twice through the backreference, so 123-45-6789
    /// and 123 45 6789 match but 123-45 6789 does not; area 000, 666 and 900–999, group 00 and
    /// serial 0000 are refused.
    /// </summary>
    private static readonly Rule[] SsnRules =
    [
        new("SSN", "ssn", R(@"(?<![\w-])(?!000|666|9\d\d)\d{3}([- ])(?!00)\d{2}\1(?!0000)\d{4}(?![\w-])"), "high", false, "Looks like a US Social Security number."),
        new("SSN", "ssn-labelled", R(@"(?i)\b(?:ssn|social security(?: number| no\.?)?)[ \t]*[:#]?[ \t]*(?<value>(?!000|666|9\d\d)\d{9})\b"), "high", false, "A nine-digit number labelled as a Social Security number.", Group: "value"),
    ];

    /// <summary>
    /// The North American form allows a leading +1 and an area code in parentheses or followed by a
    /// separator; the international form must start with '+' and is kept only with 8 to 15 digits
    /// in total.
    /// </summary>
    private static readonly Rule[] PhoneRules =
    [
        new("PHONE", "phone-nanp", R(@"(?<![\w+])(?:\+?1[\s.-]?)?(?:\(\d{3}\)\s?|\d{3}[\s.-])\d{3}[\s.-]\d{4}(?!\w)"), "high", false, "Looks like a phone number."),
        new("PHONE", "phone-international", R(@"(?<![\w+])\+(?:[1-9]\d{0,2})[\s.-]?(?:\(\d{1,4}\)[\s.-]?)?\d{1,4}(?:[\s.-]?\d{2,4}){2,4}(?!\w)"), "medium", false, "Looks like an international phone number.", s => Digits(s) is >= 8 and <= 15),
    ];

    /// <summary>
    /// The guards on both sides stop a match from starting or ending inside a longer word; the
    /// domain needs at least one dot and a letters-only suffix of 2 to 24 characters.
    /// </summary>
    private static readonly Rule[] EmailRules =
    [
        new("EMAIL", "email", R(@"(?<![\w.%+-])[A-Za-z0-9._%+-]{1,64}@(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,24}(?![\w-])"), "high", false, "Looks like an email address."),
    ];

    /// <summary>
    /// Specific token shapes come before the generic assigned-secret rule, so in 'token = ghp_…'
    /// the GitHub rule claims the value and the overlapping generic match is dropped;
    /// assigned-secret replaces only its value group, rejects values starting with '[' such as a
    /// placeholder, and marks its findings for review.
    /// </summary>
    private static readonly Rule[] SecretRules =
    [
        new("API_KEY", "private-key", R(@"-----BEGIN[A-Z0-9 ]{0,40}PRIVATE KEY(?: BLOCK)?-----[A-Za-z0-9+/=\s:,.-]{0,16384}?-----END[A-Z0-9 ]{0,40}PRIVATE KEY(?: BLOCK)?-----"), "high", false, "A private key block."),
        new("API_KEY", "aws-access-key", R(@"\b(?:AKIA|ASIA|ABIA|ACCA)[0-9A-Z]{16}\b"), "high", false, "Looks like an AWS access key id."),
        new("API_KEY", "github-token", R(@"\b(?:gh[pousr]_[A-Za-z0-9]{36,255}|github_pat_[A-Za-z0-9_]{22,255})\b"), "high", false, "Looks like a GitHub token."),
        new("API_KEY", "slack-token", R(@"\bxox[abposr]-[A-Za-z0-9-]{10,250}\b"), "high", false, "Looks like a Slack token."),
        new("API_KEY", "stripe-key", R(@"\b[rs]k_(?:live|test)_[A-Za-z0-9]{16,250}\b"), "high", false, "Looks like a Stripe key."),
        new("API_KEY", "openai-key", R(@"\bsk-(?:proj-|ant-)?[A-Za-z0-9_-]{20,250}\b"), "high", false, "Looks like an AI service API key."),
        new("API_KEY", "google-api-key", R(@"\bAIza[0-9A-Za-z_-]{35}\b"), "high", false, "Looks like a Google API key."),
        new("API_KEY", "jwt", R(@"\beyJ[A-Za-z0-9_-]{10,}\.eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}"), "high", false, "Looks like a signed access token (JWT)."),
        new("API_KEY", "assigned-secret", R(@"(?i)\b(?:api[_-]?key|apikey|secret(?:[_-]?key)?|client[_-]?secret|access[_-]?token|auth[_-]?token|token|password|passwd|pwd)\b[""']?[ \t]*[:=][ \t]*[""']?(?<value>[^\s""',;]{8,256})"), "medium", true, "A value assigned to a key, token or password name.", s => !s.StartsWith('['), Group: "value"),
    ];

    /// <summary>
    /// Card numbers may carry spaces or dashes but must total 13 to 19 digits and pass Luhn; IBANs
    /// must pass the mod-97 check; a labelled account value needs at least 6 digits and is marked
    /// for review.
    /// </summary>
    private static readonly Rule[] AccountRules =
    [
        new("ACCOUNT", "payment-card", R(@"(?<![\d-])(?:\d[ -]?){12,18}\d(?![\d-])"), "high", false, "Looks like a payment card number.", s => Digits(s) is >= 13 and <= 19 && Luhn(s)),
        new("ACCOUNT", "iban", R(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,4})?\b"), "high", false, "Looks like an IBAN.", IbanChecks),
        new("ACCOUNT", "labelled-account", R(@"(?i)\b(?:account|acct|a/c|routing)[ \t]*(?:number|no\.?|#|id)?[ \t]*[:#]?[ \t]*(?<value>\d[\d -]{4,20}\d)\b"), "medium", true, "A number labelled as an account or personal identifier.", s => Digits(s) >= 6, Group: "value"),
    ];

    /// <summary>
    /// Null text, skip set or term list count as empty, while null settings throw before any work
    /// is queued; the token is passed to Task.Run and is also polled during the scan.
    /// </summary>
    public Task<LocalRedactionResult> RedactAsync(
        string text,
        LocalRedactionSettings settings,
        IReadOnlySet<string> skippedFindingIds,
        IReadOnlyCollection<string> protectedTerms,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Task.Run(() => Redact(text ?? "", settings, skippedFindingIds ?? new HashSet<string>(), protectedTerms ?? [], cancellationToken), cancellationToken);
    }

    private static LocalRedactionResult Redact(string text, LocalRedactionSettings settings, IReadOnlySet<string> skipped, IReadOnlyCollection<string> protectedTerms, CancellationToken cancellationToken)
    {
        var policy = settings.Fingerprint;
        var terms = ValidateTerms(protectedTerms);
        // Only the five category flags and the term list count here; with every flag off and one
        // valid term, only the term rule runs.
        if (!settings.Ssns && !settings.Phones && !settings.Emails && !settings.Secrets && !settings.Accounts && terms.Count == 0)
            throw new LocalRedactionException(LocalRedactionFailureReason.NoCategoriesSelected);
        // Comes after term validation, so an invalid term list is reported before oversized input.
        if (text.Length > MaxInputChars)
            throw new LocalRedactionException(LocalRedactionFailureReason.InputTooLarge);

        var rules = new List<Rule>();
        // Earlier rules win where matches overlap: secrets first, so a token is not half-taken
        // as a phone or account number.
        if (settings.Secrets) rules.AddRange(SecretRules);
        // Terms rank after secrets but before all other categories, so a term that contains an
        // email or number is replaced as one CUSTOM finding.
        if (terms.Count > 0) rules.Add(TermsRule(terms));
        if (settings.Emails) rules.AddRange(EmailRules);
        if (settings.Ssns) rules.AddRange(SsnRules);
        if (settings.Accounts) rules.AddRange(AccountRules);
        if (settings.Phones) rules.AddRange(PhoneRules);

        // Spans are kept in discovery order, by rule priority and then position, and are only
        // sorted by start when the output is built.
        var taken = new List<(int Start, int Length, Rule Rule)>();
        try
        {
            for (var priority = 0; priority < rules.Count; priority++)
            {
                var rule = rules[priority];
                for (var match = rule.Pattern.Match(text); match.Success; match = match.NextMatch())
                {
                    // Polled once per candidate match, so a pattern that finds nothing is not
                    // interrupted until its attempt ends or times out.
                    cancellationToken.ThrowIfCancellationRequested();
                    // For a group, Index and Length refer to the capture, not the whole match.
                    var value = rule.Group.Length > 0 ? match.Groups[rule.Group] : match;
                    if (value.Length == 0 || (rule.Check is not null && !rule.Check(value.Value)))
                        continue;
                    // A match may not run across the blank lines that callers put around the marker
                    // between joined parts; a key block may hold blank lines, but not a marker.
                    if (rule.RuleId == "private-key" ? MarkerLine.IsMatch(value.Value) : value.Value.Contains("\n\n", StringComparison.Ordinal))
                        continue;
                    // Any overlap with a span kept earlier, by this rule or another, drops the new
                    // match; once a card number is kept, a phone-shaped run inside it is ignored.
                    if (taken.Any(t => value.Index < t.Start + t.Length && t.Start < value.Index + value.Length))
                        continue;
                    taken.Add((value.Index, value.Length, rule));
                    // Checked after adding, so the throw comes on the 200,001st kept span.
                    if (taken.Count > MaxFindings)
                        throw new LocalRedactionException(LocalRedactionFailureReason.TooManyFindings);
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            throw new LocalRedactionException(LocalRedactionFailureReason.DetectorTimedOut);
        }

        var findings = new List<LocalRedactionFinding>();
        var output = new StringBuilder(text.Length);
        var position = 0;
        // Kept spans never overlap, so in start order each begins at or after position and the gap
        // copy never has a negative length.
        foreach (var (start, length, rule) in taken.OrderBy(t => t.Start))
        {
            // The id depends only on category, start and length, so the same span in the same text
            // gets the same id on a rerun, which lets the skip set match it; an edit before a span
            // shifts its start and changes its id.
            var id = FindingId(rule.Category, start, length);
            var ignored = skipped.Contains(id);
            var placeholder = "[" + rule.Category + "]";
            findings.Add(new LocalRedactionFinding
            {
                Id = id,
                Category = rule.Category,
                RuleId = rule.RuleId,
                Placeholder = placeholder,
                Start = start,
                Length = length,
                Confidence = rule.Confidence,
                Reason = rule.Reason,
                IsIgnored = ignored,
                NeedsReview = rule.NeedsReview
            });
            output.Append(text, position, start - position).Append(ignored ? text.Substring(start, length) : placeholder);
            position = start + length;
        }
        // Copies what follows the last span, or the whole text when nothing was kept.
        output.Append(text, position, text.Length - position);

        // The settings object is the project's live one; a change during the scan voids the result.
        if (settings.Fingerprint != policy)
            throw new LocalRedactionException(LocalRedactionFailureReason.PolicyChanged);
        return new LocalRedactionResult { Text = output.ToString(), PolicyFingerprint = policy, Findings = findings };
    }

    private static List<string> ValidateTerms(IReadOnlyCollection<string> protectedTerms)
    {
        // The count is checked before any term is read.
        if (protectedTerms.Count > MaxProtectedTerms)
            throw new LocalRedactionException(LocalRedactionFailureReason.InvalidProtectionTerms);
        var terms = new List<string>();
        foreach (var term in protectedTerms)
        {
            // Null terms become empty and are refused like the others, so one bad term fails the
            // whole call instead of being dropped.
            var value = term?.Trim() ?? "";
            if (value.Length == 0 || value.Length > MaxProtectedTermChars || value.Contains('\n') || value.Contains('\r'))
                throw new LocalRedactionException(LocalRedactionFailureReason.InvalidProtectionTerms);
            terms.Add(value);
        }
        // Case-insensitive de-duplication keeps the first spelling; longest first matters because
        // the alternation takes the first alternative that matches at a position, so 'Acme Corp'
        // is tried before 'Acme' and replaced whole.
        return terms.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(t => t.Length).ToList();
    }

    /// <summary>Protected terms match whole words, ignoring case.</summary>
    private static Rule TermsRule(IEnumerable<string> terms)
    {
        // Word guards are added only on a side that begins or ends with a letter or digit; 'C++'
        // gets the guard before 'C' but none after the final '+'.
        var alternatives = terms.Select(term =>
            (char.IsLetterOrDigit(term[0]) ? @"(?<![\w])" : "") + Regex.Escape(term) + (char.IsLetterOrDigit(term[^1]) ? @"(?![\w])" : ""));
        // Every term shares one case-insensitive alternation and the single CUSTOM category.
        return new Rule("CUSTOM", "protected-term", R("(?:" + string.Join("|", alternatives) + ")", RegexOptions.IgnoreCase), "high", false, "Text you chose to protect.");
    }

    /// <summary>The id names the category and place only, so it reveals nothing of the value.</summary>
    private static string FindingId(string category, int start, int length)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(category + ":" + start + ":" + length))).ToLowerInvariant()[..24];

    /// <summary>
    /// Counts ASCII digits only, so spaces and dashes in a number do not count.
    /// </summary>
    private static int Digits(string value) => value.Count(char.IsAsciiDigit);

    /// <summary>
    /// Walks from the rightmost digit, doubling every second digit and subtracting 9 when the
    /// double exceeds 9; non-digits are skipped without flipping the alternation. For example,
    /// 79927398713 sums to 70 and passes.
    /// </summary>
    private static bool Luhn(string value)
    {
        var sum = 0;
        var alternate = false;
        for (var i = value.Length - 1; i >= 0; i--)
        {
            if (!char.IsAsciiDigit(value[i]))
                continue;
            var digit = value[i] - '0';
            if (alternate && (digit *= 2) > 9)
                digit -= 9;
            sum += digit;
            alternate = !alternate;
        }
        return sum % 10 == 0;
    }

    /// <summary>ISO 13616: the rearranged IBAN read as a number is 1 modulo 97.</summary>
    private static bool IbanChecks(string value)
    {
        // Spaces go first so the 15–34 length limit applies to the bare IBAN.
        var iban = value.Replace(" ", "", StringComparison.Ordinal);
        if (iban.Length is < 15 or > 34)
            return false;
        var remainder = 0;
        // The first four characters, country code and check digits, move to the end.
        foreach (var c in iban[4..] + iban[..4])
        {
            // Letters map to 10 through 35; the pattern admits only capitals.
            var number = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
            // A letter stands for two decimal digits, so the remainder shifts by 100 instead of
            // 10; reducing mod 97 at each step keeps the value below 9,700. For example, 'GB'
            // feeds 16 and then 11.
            remainder = (number > 9 ? remainder * 100 : remainder * 10) + number;
            remainder %= 97;
        }
        return remainder == 1;
    }
}
