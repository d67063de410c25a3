/*
 * Turns stored redaction scan results into the user-facing status text for one document or a whole
 * project. HasCurrentScan is the gate: a document's scan counts only while it matches the
 * document's current hash and the project's policy. CountNeedsReview, AssetSummary and
 * ProjectSummary rely on that gate. Stale or unscanned documents are reported as waiting or
 * needing attention, and never add to the match counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FileToolsLocal.Core;
namespace FileToolsLocal.Mac;
static class RedactionStatusPresentation
{
    /// <summary>
    /// Chooses singular or plural wording, so a count of 1 reads "1 match" and a count of 0 or 2
    /// reads "0 matches" or "2 matches".
    /// </summary>
    private static string Matches(int count)=>count==1?"match":"matches";
    private static string Documents(int count)=>count==1?"document":"documents";
    internal static bool HasCurrentScan(FenviTiaProject project,ProjectFileState state)
    {
        var r=state.Redaction;
        // A scan is stale if the document has no recorded hash, was never scanned, or was scanned
        // against different source bytes.
        if(string.IsNullOrWhiteSpace(state.SourceSha256)||r.ScannedAtUtc==default||r.SourceSha256!=state.SourceSha256)return false;
        // The scan also has to match the current policy fingerprint, unless this is an imported
        // portable copy whose preparation is still current. Any exception here counts as not
        // current.
        try{return r.PolicyFingerprint==LocalRedactionProtection.PolicyFingerprint(project)||(project.Portable?.Imported==true&&LocalRedactionProtection.IsCurrentPreparation(project,state));}
        catch{return false;}
    }
    /// <summary>
    /// This returns 0 when protection is off or the project is an imported copy, and documents
    /// without a current scan add nothing.
    /// </summary>
    internal static int CountNeedsReview(FenviTiaProject project,IReadOnlyCollection<ProjectFileState> states)=>
        project.Redaction?.Enabled==true && project.Portable?.Imported!=true
            ? states.Where(s=>HasCurrentScan(project,s)).Sum(s=>s.Redaction.NeedsReviewCount)
            :0;
    internal static string AssetSummary(FenviTiaProject project,ProjectFileState state)
    {
        if(project.Redaction?.Enabled!=true)return "Protection: Off";
        if(project.Portable?.Imported==true)return "Protection: Owner-protected copy · reviews stay with the owner";
        // Without a current scan, a recorded error decides whether the document shows as needing
        // attention or still waiting.
        if(!HasCurrentScan(project,state))return "Protection: "+(string.IsNullOrWhiteSpace(state.Error)?"Waiting to be checked":"Needs attention · open document details");
        var r=state.Redaction;
        int ignored=r.Findings.Count(f=>f.IsIgnored);
        // "No matches found" depends on the Findings list being empty, while the number shown
        // comes from FindingCount; for example, FindingCount 1 gives "1 match protected".
        string result=r.Findings.Count==0?"No matches found":r.FindingCount+" "+Matches(r.FindingCount)+" protected";
        if(r.NeedsReviewCount>0)result+=" · "+r.NeedsReviewCount+" possible "+Matches(r.NeedsReviewCount)+" to review";
        return "Protection: "+result+(ignored>0?" · "+ignored+" kept visible by your choice":"")+" · checked "+r.ScannedAtUtc.ToLocalTime().ToString("g");
    }
    internal static string ProjectSummary(FenviTiaProject project,IReadOnlyCollection<ProjectFileState> states)
    {
        if(project.Redaction?.Enabled!=true)return "Protection is off. Turn on recommended protection to check documents before AI access and sharing.";
        if(project.Portable?.Imported==true)return "Owner-protected copy. The owner manages protection and reviews; this copy contains their protected working content.";
        // The fingerprint is computed only to check that the private rules can be loaded; the
        // result is discarded.
        try{LocalRedactionProtection.PolicyFingerprint(project);}
        catch{return "Protection needs attention. Your private protection rules could not be loaded. Restore the project's private rules from a backup before preparing documents again.";}
        if(states.Count==0)return "Protection is on. Add documents to begin. Checks run on this computer; your originals stay unchanged.";
        var current=states.Where(s=>HasCurrentScan(project,s)).ToArray();
        // Documents fall into three groups: current, failed (not current and with an error) and
        // pending (the rest). For example, with 5 documents, 2 current and 1 failed, pending is 2.
        int failed=states.Count(s=>!HasCurrentScan(project,s)&&!string.IsNullOrWhiteSpace(s.Error));int pending=states.Count-current.Length-failed;int found=current.Sum(s=>s.Redaction.FindingCount);int ignored=current.Sum(s=>s.Redaction.Findings.Count(f=>f.IsIgnored));int review=current.Sum(s=>s.Redaction.NeedsReviewCount);
        string message=$"{current.Length} of {states.Count} {Documents(states.Count)} checked · {found} {Matches(found)} protected · {review} possible {Matches(review)} to review.";
        if(ignored>0)message+=$" {ignored} {Matches(ignored)} kept visible by your choice.";
        if(failed>0)message+=$" {failed} {Documents(failed)} {(failed==1?"needs":"need")} attention; open document details for the reason, then retry.";
        // Only an indexing setting that is explicitly false gives the "indexing is off" advice; a
        // missing setting falls through to the pending-preparation text.
        if(pending>0)message+=$" {pending} {Documents(pending)} waiting to be checked."+(project.AutomaticIndexing?.Enabled==false?" Automatic indexing is off; run Prepare and Make Searchable to finish.":" Protected preparation is pending; check indexing progress.");
        if(review>0)message+=" Possible matches stay hidden from your AI while you decide. Review repeated values together.";
        return message+" Automatic checks can miss information. Use Review sensitive information to inspect findings or protect text yourself.";
    }
}
