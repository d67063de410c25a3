using System.Text.Json;
using FileToolsLocal.Core;

namespace FileToolsLocal.Core;

/// <summary>
/// Detects the protocol marker line in worker output. The marker may be split across reads,
/// so partial-line state is kept between calls.
/// </summary>
public sealed class IndexWorkerActivityProtocol
{
    /// <summary>Marker line that signals the worker has started its work.</summary>
    public const string WorkStartedMarker = "CENTRAL_BRAIN_INDEX_WORK_STARTED_V1";
    private readonly Action _onWorkStarted;
    /// <summary>
    /// Count of marker characters matched so far on the current line; it survives between calls so
    /// a marker split across reads still matches.
    /// </summary>
    private int _matched;
    private bool _discardLine;
    /// <summary>True after the marker line has been observed.</summary>
    public bool WorkStarted { get; private set; }
    public IndexWorkerActivityProtocol(Action onWorkStarted)
    {
        _onWorkStarted = onWorkStarted ?? throw new ArgumentNullException(nameof(onWorkStarted));
    }
    /// <summary>
    /// Only mutating operations count as substantive work.
    /// </summary>
    public static bool IsSubstantiveOperation(string operation) =>
        operation == "Upsert" || operation == "Delete" || operation == "FullRebuild";
    public void Observe(ReadOnlyMemory<char> output)
    {
        // Once the marker is seen, later output is ignored and the callback never fires a second
        // time.
        if (WorkStarted) return;
        ReadOnlySpan<char> text = output.Span;
        for (int i = 0; i < text.Length; i++)
        {
            char m = text[i];
            // The LF ends a line; the marker counts only when it makes up the whole line.
            if (m == '\n')
            {
                // The marker counts only if every character of the line matched in order and
                // nothing extra followed; a line holding the marker plus a suffix was already
                // discarded.
                bool marker = !_discardLine && _matched == WorkStartedMarker.Length;
                _matched = 0;
                _discardLine = false;
                if (marker)
                {
                    WorkStarted = true;
                    _onWorkStarted();
                    return;
                }
            }
            else if (m == '\r' && !_discardLine && _matched == WorkStartedMarker.Length)
                continue; // Accept CRLF, but never the marker with a trailing suffix.
            else if (!_discardLine)
            {
                // Prefix matching is line-scoped; never match an interior fragment.
                if (_matched < WorkStartedMarker.Length && m == WorkStartedMarker[_matched]) _matched++;
                else _discardLine = true;
            }
        }
    }
    /// <summary>Status that is unavailable, has failed changes or reports an error needs attention.</summary>
    public static bool HasAttention(ProjectIndexStatus status) =>
        !status.IsAvailable || status.FailedChanges > 0 || !string.IsNullOrWhiteSpace(status.LastError);
}

/// <summary>
/// Keeps an unchanged failure or warning from being published again,
/// while still publishing a changed one or one that follows announced work.
/// </summary>
public sealed class IndexWorkerAttentionTracker
{
    private const int MaximumRememberedProjects = 256;
    private readonly Dictionary<string, string> _signatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Announced work forgets the last signature, so the next failure or warning is published even
    /// if unchanged.
    /// </summary>
    public void WorkStarted(string projectId) => _signatures.Remove(projectId);
    public bool ShouldPublish(string projectId, bool announcedWork, ActivityState state,
        string message, string detail, bool attentionWithoutWork)
    {
        if (state is ActivityState.Failed or ActivityState.Warning)
        {
            string signature = global::PDFExtractor.HashUtils.ComputeSha256(
                $"{state}|{message}|{detail}");
            // An identical failure or warning is suppressed unless work was announced, since
            // announced work always republishes.
            if (!announcedWork && _signatures.TryGetValue(projectId, out string? previous)
                && string.Equals(previous, signature, StringComparison.Ordinal))
                return false;
            // The signature is remembered only when the notice is actually published, so an
            // unpublished notice never suppresses a later one.
            if ((announcedWork || attentionWithoutWork))
            {
                // Memory is capped at 256 projects; adding a new project at the cap evicts
                // whichever key the dictionary enumerates first, which is not guaranteed to be the
                // oldest.
                if (!_signatures.ContainsKey(projectId) && _signatures.Count >= MaximumRememberedProjects)
                    _signatures.Remove(_signatures.Keys.First());
                _signatures[projectId] = signature;
            }
        }
        else _signatures.Remove(projectId);
        return announcedWork || attentionWithoutWork;
    }
}
