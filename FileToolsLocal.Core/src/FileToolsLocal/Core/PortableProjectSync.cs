/*
 * Keeps a per-project log of signed events (memory notes, briefs, call audits and decision
 * approvals) and exchanges the shared part through a folder that other devices also mount. Who may
 * write is set by a chain of policies signed by the owner; each revision lists the member devices
 * and an AES-GCM transport key encrypted to each of them. Every public method takes the project's
 * local lock and rebuilds its view from the files on disk, so no event or policy data is cached
 * between calls. Events are written once and never rewritten, and shared events are checked
 * against the policy chain each time they are read. Sync first pulls and pushes policies and join
 * requests, then caches the current transport key, then imports and decrypts incoming events, and
 * last pushes this device's unsent ones, so each step has the keys and policies it needs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileToolsLocal.Core;

public sealed class PortableProjectSync
{
    /// <summary>
    /// Used for every deserialization in this class. Property names match without regard to case;
    /// serialization uses the default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The only tool names RecordCall accepts, and the only Action values ValidateEvent allows on a
    /// shared Audit event.
    /// </summary>
    private static readonly string[] AuditActions = { "central_brain_ping", "list_files", "read_file", "search_text", "semantic_search", "memory_checkpoint", "memory_recall", "memory_compact" };
    /// <summary>
    /// root is the project's full path and local is its portable folder inside the project.
    /// personal is this project's folder under the identity's profile root, which the constructor
    /// requires to lie outside the project.
    /// </summary>
    private readonly string root, local, personal;
    private readonly PortableProjectSettings settings;
    private readonly PortableProjectIdentity identity;
    /// <summary>
    /// Read refuses any single record file above 1 MiB before it loads the bytes.
    /// </summary>
    private const int MaxRecordBytes = 1048576;
    /// <summary>
    /// Files throws when a folder holds more than this many *.json records, so one oversized folder
    /// stops a whole read or sync step.
    /// </summary>
    public const int MaxRecordsPerFolder = 50000;
    /// <summary>
    /// Files sums the sizes of the files it enumerates and throws once the total passes 64 MiB.
    /// </summary>
    public const long MaxRecordFolderBytes = 67108864;
    /// <summary>
    /// The steps run in order: finish any interrupted update, check the settings, keep the private
    /// profile outside the project, then pin the owner key. On the first open the owner key from
    /// settings is written to the profile. Every later open compares the settings' key with that
    /// pinned text and throws when they differ.
    /// </summary>
    private PortableProjectSync(string projectFolder, PortableProjectSettings settings, PortableProjectIdentity identity)
    {
        this.settings = settings; this.identity = identity;
        // Held only while the constructor runs. Each public method takes the lock again for its
        // own work.
        using var localLock = PortableProjectLocalLock.Acquire(projectFolder);
        root = Path.GetFullPath(projectFolder);
        // Runs before any portable state is read, so later checks see the folder after recovery.
        PortableProjectPackageService.RecoverInterruptedUpdate(root);
        // The project id must be a 32-hex-digit GUID in "N" form. It names the profile folder and
        // the transport folder, so other strings are rejected here.
        if (!settings.Enabled || !Guid.TryParseExact(settings.ProjectId, "N", out _)) throw new InvalidOperationException("Portable project identity is missing or invalid.");
        // Within is true when the profile root is the project folder itself or lies inside it. In
        // that case private keys would be copied along with the project.
        if (Within(root, identity.ProfileRoot)) throw new InvalidOperationException("Portable private keys must be stored outside the project.");
        local = Path.Combine(root, ".lorranor", "portable");
        personal = Path.Combine(identity.ProfileRoot, "projects", settings.ProjectId);
        // Links are checked before the private directory is created and again after it, so a link
        // that appears at that path is also refused.
        RejectLinks(personal); PortableProjectIdentity.EnsurePrivateProfileDirectory(personal); RejectLinks(personal);
        var path = Path.Combine(personal, "owner-public-key.txt"); RejectLinks(path);
        // The result is discarded. The call runs before the key is pinned, so any exception it
        // raises ends the open with nothing written.
        _ = PortableProjectIdentity.Fingerprint(settings.OwnerPublicKey);
        if (!File.Exists(path)) PortableProjectIdentity.WritePrivateProfileNew(path, Encoding.UTF8.GetBytes(settings.OwnerPublicKey));
        PortableProjectIdentity.ProtectExistingPrivateProfileFile(path);
        // The size is checked before the whole file is read into a string.
        if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Local owner key pin exceeds its safety limit.");
        // Compares the full text ordinally, so any change to the key string in settings, even
        // whitespace, is refused.
        if (File.ReadAllText(path) != settings.OwnerPublicKey) throw new InvalidDataException("The portable owner key changed. This project cannot be trusted.");
        // Creates the events, policies and requests folders that Files, WriteNew and Sync expect.
        EnsureLocalDirectories();
    }
    /// <summary>
    /// When no identity is passed, the default profile identity is loaded or created.
    /// </summary>
    public static PortableProjectSync Open(string folder, PortableProjectSettings settings, PortableProjectIdentity? identity = null) => new(folder, settings, identity ?? PortableProjectIdentity.LoadOrCreate());
    /// <summary>
    /// Makes this identity the owner of a new project. It builds revision 1 of the policy with the
    /// owner as the only member, holding a fresh 32-byte transport key encrypted to the owner's own
    /// public key. It signs and stores that policy, caches the decrypted key in the profile and
    /// writes settings.json. It returns the settings the caller must keep for later Open calls.
    /// </summary>
    public static PortableProjectSettings CreateOwner(string folder, string documentVersionId = "", PortableProjectIdentity? identity = null, string? projectId = null)
    {
        using var localLock = PortableProjectLocalLock.Acquire(folder);
        identity ??= PortableProjectIdentity.LoadOrCreate();
        // A supplied id must already be a GUID in "N" form. Otherwise a new one is generated in
        // that form.
        if (projectId != null) ValidId(projectId);
        var settings = new PortableProjectSettings { Enabled = true, ProjectId = projectId ?? Guid.NewGuid().ToString("N"), OwnerPublicKey = identity.PublicKey, CurrentDocumentVersionId = documentVersionId };
        var sync = Open(folder, settings, identity);
        var key = RandomNumberGenerator.GetBytes(32);
        // Revision 1 with an empty PreviousHash is the only starting point PolicyChain accepts.
        var policy = new PortableProjectPolicy { ProjectId = settings.ProjectId, Revision = 1, TransportKeyId = Guid.NewGuid().ToString("N"), Members = { new PortableMembership { DeviceId = identity.DeviceId, PublicKey = identity.PublicKey, HumanProfileId = identity.HumanProfileId, HumanLabel = identity.HumanLabel, Role = "Owner", EncryptedTransportKey = Convert.ToBase64String(PortableProjectIdentity.EncryptFor(identity.PublicKey, key)) } } };
        // SavePolicy must come first so that a policy file exists. RememberKey then decrypts the
        // owner's copy of the key into keys/<TransportKeyId>.key.
        sync.SavePolicy(policy); sync.RememberKey(policy);
        // Written with WriteAllText, so it overwrites an earlier settings.json, unlike the
        // write-once records.
        File.WriteAllText(Path.Combine(sync.local, "settings.json"), JsonSerializer.Serialize(settings));
        return settings;
    }
    /// <summary>
    /// Changes only the in-memory settings and writes no file. The folder may not overlap the
    /// project or the private profile in either direction, because a folder inside one of them, or
    /// one that contains one of them, would mix transport files with local or private state.
    /// </summary>
    public void ConnectFolder(string folder)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var full = Path.GetFullPath(folder);
        if (Within(root, full) || Within(full, root) || Within(identity.ProfileRoot, full) || Within(full, identity.ProfileRoot)) throw new InvalidOperationException("Choose a shared transport folder separate from the project and private identity folder.");
        RejectLinks(full);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("The shared folder is not available. Keep working offline and reconnect when it is mounted.");
        // Choosing a different folder clears LastSyncUtc, so GetStatus reports not connected until
        // a Sync completes against it.
        if (settings.SharedFolder != full) { settings.LastSyncUtc = null; settings.LastSyncStatus = "Shared folder selected; sync has not been verified yet"; }
        settings.SharedFolder = full;
        settings.Mode = "Sync";
    }
    /// <summary>
    /// Changes only the in-memory settings. Events already stored locally stay where they are.
    /// </summary>
    public void Disconnect()
    {
        settings.SharedFolder = ""; settings.Mode = "Snapshot"; settings.LastSyncStatus = "Disconnected; local work remains available";
    }
    /// <summary>
    /// Pending counts this device's valid shared events that have no marker file in the profile's
    /// sent folder. Connected needs a configured and existing folder, a completed sync, and a last
    /// status of exactly "Up to date".
    /// </summary>
    public PortableSyncStatus GetStatus()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var policy = CurrentPolicy(); var role = Role(policy);
        // Entries(false) returns only shared events that pass ValidateEvent, so a record that
        // fails validation is not counted as pending.
        var pending = Entries(false).Count(pair => pair.Event.Attribution.DeviceId == identity.DeviceId && !File.Exists(Path.Combine(personal, "sent", pair.Event.Id)));
        bool available = !string.IsNullOrWhiteSpace(settings.SharedFolder) && Directory.Exists(settings.SharedFolder) && settings.LastSyncUtc.HasValue;
        return new(pending, settings.LastSyncUtc, settings.LastSyncStatus, available && settings.LastSyncStatus == "Up to date", role);
    }
    public IReadOnlyList<PortableMembership> GetPeople() { using var operationLock = PortableProjectLocalLock.Acquire(root); return CurrentPolicy()?.Members ?? new(); }
    public string GetCurrentTransportKeyId() { using var operationLock = PortableProjectLocalLock.Acquire(root); return CurrentPolicy()?.TransportKeyId ?? ""; }
    /// <summary>
    /// Merges shared and personal events, newest first. For each Memory event it computes
    /// ApprovalStatus on the fly. Decisions list their approvers, migrated legacy notes get a fixed
    /// text, and other notes are marked as not approved.
    /// </summary>
    public IReadOnlyList<PortableProjectEvent> GetActivity()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var all = Entries(false).Concat(Entries(true)).Select(p => p.Event).OrderByDescending(e => e.Utc).ToList();
        foreach (var memory in all.Where(e => e.Kind == "Memory")) memory.ApprovalStatus = memory.Type == "decision" ? ApprovalStatus(all, memory.Id) : memory.OriginalAuthorship == "unknown (legacy)" ? "Original human approval unknown; migrated locally" : "Recorded/proposed; approval not established";
        return all;
    }
    public string GetApprovalStatus(string eventId) { using var operationLock = PortableProjectLocalLock.Acquire(root); return ApprovalStatus(Entries(false).Concat(Entries(true)).Select(p => p.Event).ToList(), eventId); }
    /// <summary>
    /// Records an Approval event for a decision found in either the shared or the personal log. The
    /// approval takes the scope of its target, and only a shared approval needs Contributor rights.
    /// The ContentHash is the hash of the target id, which is what ValidateEvent expects for the
    /// Approval kind.
    /// </summary>
    public void ApproveDecision(string eventId)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        ValidId(eventId);
        var target = Entries(false).Concat(Entries(true)).Select(p => p.Event).FirstOrDefault(e => e.Id == eventId && e.Kind == "Memory" && e.Type == "decision") ?? throw new InvalidOperationException("Only a recorded decision in this project can be explicitly approved.");
        bool isPrivate = target.Scope == "Personal";
        if (!isPrivate) RequireContributor(CurrentPolicy(), identity.DeviceId);
        // The empty context gives the approval no tags, no source references and no supersedes id,
        // which ValidateEvent requires of approvals.
        var e = Event("Approval", "Central Brain human UI", new(), isPrivate);
        e.Action = "ApproveDecision"; e.Resource = eventId; e.ContentHash = Hash(Encoding.UTF8.GetBytes(eventId));
        e.ApprovalStatus = "Explicit local profile approval";
        SaveEvent(e, isPrivate);
    }
    /// <summary>
    /// Copies every legacy "Shared" note into this profile's personal log and returns how many were
    /// created in this call. Ids are derived from the note's contents, so running it again skips
    /// notes already copied. If a note over 2000 characters is met, the method throws. Notes copied
    /// before it stay stored.
    /// </summary>
    public int PreserveLegacyMemoryAsPersonal()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var legacy = ProjectMemoryStore.OpenLegacyForPortableMigration(root);
        int created = 0;
        // int.MaxValue asks for every legacy note.
        foreach (var note in legacy.ListRecent(int.MaxValue, null, "Shared"))
        {
            // The SHA-256 hex string has 64 characters and [..32] keeps the first 32. Thirty-two
            // hex digits parse as a GUID in "N" form, so the id passes ValidId like a generated
            // one.
            var id = Hash(Encoding.UTF8.GetBytes(settings.ProjectId + ":legacy:" + note.Id + ":" + note.Utc.ToString("O") + ":" + note.Client + ":" + note.Text))[..32];
            if (File.Exists(Path.Combine(personal, "private-events", id + ".json"))) continue;
            if (note.Text.Length > 2000) throw new InvalidDataException("A legacy note exceeds the supported memory size; original files were left intact.");
            var e = Event("Memory", "Central Brain explicit legacy migration", new() { Scope = "Personal" }, true);
            // A legacy type that is not in NoteTypes is stored as "summary".
            e.Id = id; e.Type = ProjectMemoryStore.NoteTypes.Contains(note.Type) ? note.Type : "summary"; e.Text = note.Text; e.Tags = note.Tags;
            // The same hash formula as WriteMemory and ValidateEvent: type, newline, then the
            // trimmed, lowercased text.
            e.ContentHash = Hash(Encoding.UTF8.GetBytes(e.Type + "\n" + e.Text.Trim().ToLowerInvariant()));
            e.OriginalAuthorship = "unknown (legacy)"; e.LegacyUtc = note.Utc; e.LegacyClient = note.Client; e.LegacyNoteId = note.Id;
            e.ApprovalStatus = "Original human approval unknown; migrated locally";
            SaveEvent(e, true); created++;
        }
        return created;
    }
    /// <summary>
    /// Publishes one of this device's personal notes as a new shared event. The new event refers
    /// back to the original through the source reference "personal-note:&lt;id&gt;". A repeat call
    /// finds that reference on an earlier copy by this device and returns it with Created false.
    /// The copy gets a new id and time but keeps the original's content, hash and legacy fields.
    /// </summary>
    public MemoryAppendResult SharePersonalNote(string eventId)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        ValidId(eventId);
        RequireContributor(CurrentPolicy(), identity.DeviceId);
        var original = Entries(true).Select(p => p.Event).FirstOrDefault(e => e.Id == eventId && e.Kind == "Memory") ?? throw new InvalidOperationException("This personal note is unavailable to the current local profile.");
        var existing = Entries(false).Select(p => p.Event).FirstOrDefault(e => e.Kind == "Memory" && e.SourceReferences.Contains("personal-note:" + eventId) && e.Attribution.DeviceId == identity.DeviceId);
        if (existing != null) return new() { Created = false, Note = Note(existing) };
        var copy = Event("Memory", "Central Brain explicit human sharing", new() { SourceReferences = ["personal-note:" + eventId] }, false);
        copy.Type = original.Type; copy.Text = original.Text; copy.Tags = original.Tags; copy.ContentHash = original.ContentHash;
        copy.OriginalAuthorship = original.OriginalAuthorship; copy.LegacyUtc = original.LegacyUtc; copy.LegacyClient = original.LegacyClient; copy.LegacyNoteId = original.LegacyNoteId;
        copy.ApprovalStatus = "Explicitly shared by local profile; decision approval not established";
        SaveEvent(copy, false); return new() { Created = true, Note = Note(copy) };
    }
    /// <summary>
    /// Builds a readable list of the approvers of one event id, oldest first. Each approver is
    /// shown as label, identity kind and at most the first 12 characters of the device id. Distinct
    /// removes repeats: two approvals from the same device with the same label give one entry. When
    /// there are none, it returns "Approval not established".
    /// </summary>
    private static string ApprovalStatus(List<PortableProjectEvent> events, string id)
    {
        var approvals = events.Where(e => e.Kind == "Approval" && e.Resource == id).OrderBy(e => e.Utc).Select(e => e.Attribution.HumanLabel + " (" + e.Attribution.HumanIdentityKind + "; device " + e.Attribution.DeviceId[..Math.Min(12, e.Attribution.DeviceId.Length)] + ")").Distinct().ToList();
        return approvals.Count == 0 ? "Approval not established" : "Explicit approval by " + string.Join(", ", approvals);
    }
    /// <summary>
    /// Writes a join request signed by this device's own key into the local requests folder. Sync
    /// then copies it to the shared folder for the owner. Owner cannot be requested. The label is
    /// trimmed and cut to 120 characters, and a blank label becomes "unknown".
    /// </summary>
    public PortableJoinRequest RequestAccess(string requestedRole, string label)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        if (requestedRole is not ("Viewer" or "Contributor")) throw new ArgumentException("Only Viewer or Contributor access may be requested.");
        var req = new PortableJoinRequest { Id = Guid.NewGuid().ToString("N"), ProjectId = settings.ProjectId, DeviceId = identity.DeviceId, PublicKey = identity.PublicKey, HumanProfileId = identity.HumanProfileId, HumanLabel = Limit(label, 120), RequestedRole = requestedRole };
        WriteNew(Path.Combine(local, "requests", req.Id + ".json"), Bytes(Sign(req))); return req;
    }
    /// <summary>
    /// A request is listed only when it names this project, its DeviceId equals the fingerprint of
    /// its own public key, and its signature verifies under that key. Files that fail these checks
    /// or cannot be parsed are skipped without error.
    /// </summary>
    public IReadOnlyList<PortableJoinRequest> GetJoinRequests()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var list = new List<PortableJoinRequest>();
        foreach (var f in Files(Path.Combine(local, "requests"))) try { var s = Read<Signed>(f); var r = Decode<PortableJoinRequest>(s); ValidId(r.Id); if (r.ProjectId == settings.ProjectId && r.DeviceId == PortableProjectIdentity.Fingerprint(r.PublicKey) && Verify(s, r.PublicKey)) list.Add(r); } catch (Exception ex) when (DataError(ex)) { }
        return list;
    }
    /// <summary>
    /// Owner only. It looks the request up again among the verified requests, matching by id and
    /// public key, and uses those stored fields rather than the ones in the argument. It then
    /// writes the next policy revision, replacing any earlier membership of that device with one
    /// that holds the current transport key encrypted to the device's key. bindHumanLabel marks the
    /// label as owner-bound.
    /// </summary>
    public void ApproveDevice(PortableJoinRequest request, string role, bool bindHumanLabel = false)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        RequireOwner(); if (role is not ("Viewer" or "Contributor")) throw new ArgumentException("Grant Viewer or Contributor; owner signing authority is never delegated.");
        var proven = GetJoinRequests().FirstOrDefault(r => r.Id == request.Id && r.PublicKey == request.PublicKey) ?? throw new InvalidDataException("No verified device join request exists.");
        // NextPolicy copies the newest revision, links it to that revision's hash and adds one to
        // the number. GetKey reads the cached key that matches the current key id.
        var policy = NextPolicy(); var key = GetKey(policy.TransportKeyId);
        policy.Members.RemoveAll(m => m.DeviceId == proven.DeviceId);
        policy.Members.Add(new PortableMembership { DeviceId = proven.DeviceId, PublicKey = proven.PublicKey, HumanProfileId = proven.HumanProfileId, HumanLabel = proven.HumanLabel, HumanIdentityKind = bindHumanLabel ? "owner-bound" : "local-profile", Role = role, EncryptedTransportKey = Convert.ToBase64String(PortableProjectIdentity.EncryptFor(proven.PublicKey, key)) });
        SavePolicy(policy);
    }
    /// <summary>
    /// Owner only, and the owner cannot revoke itself. The member stays listed but is flagged
    /// revoked and loses its key copy. A new random key with a new id is then encrypted to every
    /// remaining active member, and the owner caches its own copy. Earlier key files are not
    /// removed, so records sealed under older key ids can still be decrypted on this device.
    /// </summary>
    public void RevokeDevice(string deviceId)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        RequireOwner(); if (deviceId == identity.DeviceId) throw new InvalidOperationException("The owner signing device cannot revoke itself.");
        // Throws when the device id is not listed. A member that was revoked before is still
        // listed, so it is marked again.
        var policy = NextPolicy(); var m = policy.Members.FirstOrDefault(m => m.DeviceId == deviceId) ?? throw new ArgumentException("Device is not a member."); m.Revoked = true; m.EncryptedTransportKey = "";
        var newKey = RandomNumberGenerator.GetBytes(32); policy.TransportKeyId = Guid.NewGuid().ToString("N");
        foreach (var active in policy.Members.Where(x => !x.Revoked)) active.EncryptedTransportKey = Convert.ToBase64String(PortableProjectIdentity.EncryptFor(active.PublicKey, newKey));
        SavePolicy(policy);
        RememberKey(policy);
    }
    /// <summary>
    /// Adds a memory note to the personal or the shared log. An exact repeat returns the earlier
    /// note instead of writing a new one. A new note is refused when its scope already holds the
    /// maximum number of uncompacted notes.
    /// </summary>
    public MemoryAppendResult WriteMemory(string type, string text, IEnumerable<string>? tags, string client, MemoryWriteContext? context = null, int maxWorkingNotes = int.MaxValue)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        context ??= new();
        // "Personal" and "Private" select the private log, ignoring case. Any other value must be
        // "Shared", and a null scope matches neither, so it is rejected below.
        bool isPrivate = string.Equals(context.Scope, "Personal", StringComparison.OrdinalIgnoreCase) || string.Equals(context.Scope, "Private", StringComparison.OrdinalIgnoreCase);
        if (!ProjectMemoryStore.NoteTypes.Contains(type) || string.IsNullOrWhiteSpace(text) || text.Length > 2000) throw new ArgumentException("Invalid portable memory type or text length.");
        if (!isPrivate && !string.Equals(context.Scope, "Shared", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Memory scope must be Shared or Personal.");
        var noteTags = tags?.ToList() ?? new List<string>();
        // These limits are the same ones ValidateEvent applies, so a note accepted here can later
        // pass validation on other devices.
        if (noteTags.Count > 8 || noteTags.Any(t => t == null || t.Length > 40) || context.SourceReferences == null || context.SourceReferences.Count > 32 || context.SourceReferences.Any(r => r == null || r.Length > 4096)) throw new ArgumentException("Memory tags or source references exceed safety limits.");
        var policy = CurrentPolicy(); if (!isPrivate) RequireContributor(policy, identity.DeviceId);
        ValidateContext(context);
        // For example, type "decision" and text "  Use X " hash the string "decision\nuse x".
        var hash = Hash(Encoding.UTF8.GetBytes(type + "\n" + text.Trim().ToLowerInvariant()));
        var version = string.IsNullOrWhiteSpace(context.DocumentVersionId) ? settings.CurrentDocumentVersionId : context.DocumentVersionId;
        // A repeat counts only when it matches in full: same device, text, tag order, supersedes
        // id, document version, source references, and the client and model fields after Limit.
        // Limit is applied here because stored attribution values were shortened the same way when
        // they were written.
        var existing = Entries(isPrivate).FirstOrDefault(e => e.Event.Kind == "Memory" && e.Event.ContentHash == hash && e.Event.Text == text && e.Event.Tags.SequenceEqual(noteTags) && e.Event.SupersedesId == context.SupersedesId && e.Event.Attribution.DeviceId == identity.DeviceId && e.Event.Attribution.Model == Limit(context.Model, 120) && e.Event.Attribution.ModelProvider == Limit(context.ModelProvider, 120) && e.Event.Attribution.Session == Limit(context.Session, 128) && e.Event.Attribution.ClientVersion == Limit(context.ClientVersion, 80) && e.Event.Attribution.Client == Limit(client, 120) && e.Event.DocumentVersionId == version && e.Event.SourceReferences.SequenceEqual(context.SourceReferences));
        // When nothing matches, FirstOrDefault returns a default tuple whose Event is null.
        if (existing.Event != null) return new() { Note = Note(existing.Event), Created = false };
        string scope = isPrivate ? "Personal" : "Shared";
        // Counts uncompacted notes of the same scope. Math.Max makes a cap of zero or less behave
        // as 1. With maxWorkingNotes 0 the first note is still allowed and the second is refused
        // until a brief compacts the first.
        if (ReadMemory().Count(n => n.Scope == scope && !n.Compacted) >= Math.Max(1, maxWorkingNotes)) throw new ProjectMemoryException("memory_full", "This scope's current working set is full. Save a summary with memory_compact; immutable history remains available for recall.");
        // Event validates the context again and takes the attribution from the current policy.
        var e = Event("Memory", client, context, isPrivate); e.Type = type; e.Text = text; e.Tags = noteTags; e.ContentHash = hash;
        SaveEvent(e, isPrivate);
        return new() { Note = Note(e), Created = true };
    }
    /// <summary>
    /// Turns every valid shared and personal Memory event into a note, newest first. A note is
    /// marked compacted when a Brief in the same scope lists its id. When shared and personal
    /// events share an id, the note from the first one met is kept, and the shared log is read
    /// first.
    /// </summary>
    public IReadOnlyList<MemoryNote> ReadMemory()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var all = Entries(false).Concat(Entries(true)).Select(p => p.Event).ToList();
        // Keys look like "Shared:<id>", so a personal brief never marks a shared note as
        // compacted, and a shared brief never marks a personal one.
        var compactedIds = all.Where(e => e.Kind == "Brief").SelectMany(e => e.CompactedEventIds.Select(id => e.Scope + ":" + id)).ToHashSet(StringComparer.Ordinal);
        var memories = all.Where(e => e.Kind == "Memory").Select(Note).GroupBy(n => n.Id).Select(g => g.First()).OrderByDescending(n => n.Utc).ToList();
        foreach (var note in memories)
        {
            note.Compacted = compactedIds.Contains(note.Scope + ":" + note.Id);
            note.ApprovalStatus = note.Type == "decision" ? ApprovalStatus(all, note.Id) : note.OriginalAuthorship == "unknown (legacy)" ? "Original human approval unknown; migrated locally" : "Recorded/proposed; approval not established";
        }
        return memories;
    }
    /// <summary>
    /// Returns the newest Brief in the given scope, or null when there is none. Briefs with the
    /// same time are ordered by id, highest first, so the result does not depend on file order.
    /// </summary>
    public PortableProjectEvent? ReadLatestBrief(string scope = "Shared")
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        var normalized = NormalizeScope(scope);
        return Entries(normalized == "Personal").Select(p => p.Event).Where(e => e.Kind == "Brief" && e.Scope == normalized).OrderByDescending(e => e.Utc).ThenByDescending(e => e.Id, StringComparer.Ordinal).FirstOrDefault();
    }
    /// <summary>
    /// Writes a Brief holding a summary and the ids of the notes it covers in that scope, and
    /// returns how many ids it covers. Line endings are changed to \n and the text is trimmed
    /// before the check that it has 1 to 20000 characters.
    /// </summary>
    public int WriteBrief(string summary, DateTime? throughUtc, string client = "mcp", MemoryWriteContext? context = null)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        context ??= new();
        string scope = NormalizeScope(context.Scope);
        bool isPrivate = scope == "Personal";
        if (!isPrivate) RequireContributor(CurrentPolicy(), identity.DeviceId);
        summary = (summary ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        int length = summary.Length; if (length is < 1 or > 20000) throw new ArgumentException("Portable summary must contain 1..20000 characters.");
        var now = DateTime.UtcNow;
        // A cutoff in the future is lowered to now. ValidateEvent refuses a cutoff later than the
        // event time, and Event sets the event time after now, so the cutoff never exceeds it.
        var cutoff = throughUtc?.ToUniversalTime() ?? now;
        if (cutoff > now) cutoff = now;
        // The cutoff is stored in Resource as a round-trip "O" string, which ValidateEvent parses
        // back with RoundtripKind.
        var e = Event("Brief", client, context, isPrivate); e.Type = "summary"; e.Text = summary; e.Action = "CompactMemory"; e.Resource = cutoff.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        // ReadMemory sorts newest first, so when more than 10000 notes qualify the newest 10000
        // are covered and older ones stay uncompacted. 10000 is also the limit ValidateEvent
        // enforces.
        e.CompactedEventIds = ReadMemory().Where(n => n.Scope == scope && !n.Compacted && n.Utc <= cutoff).Take(10000).Select(n => n.Id).ToList();
        e.ContentHash = Hash(Encoding.UTF8.GetBytes(e.Type + "\n" + e.Text.Trim().ToLowerInvariant()));
        SaveEvent(e, isPrivate);
        return e.CompactedEventIds.Count;
    }
    /// <summary>
    /// Logs one tool call with only the tool name and its outcome. Text, tags, references and the
    /// supersedes id are cleared, so no note content goes into the audit log. An invalid scope
    /// makes NormalizeScope throw.
    /// </summary>
    public void RecordCall(string tool, string client, MemoryWriteContext? context, bool success)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        if (!AuditActions.Contains(tool)) throw new ArgumentException("Unknown audit tool action.");
        var policy = CurrentPolicy();
        // The audit goes to the personal log when the scope is personal or when this device is not
        // an active member. "!= true" also sends it there when there is no policy at all.
        bool isPrivate = NormalizeScope(context?.Scope ?? "Shared") == "Personal" || policy?.Members.Any(m => m.DeviceId == identity.DeviceId && !m.Revoked) != true;
        var e = Event("Audit", client, context ?? new(), isPrivate);
        e.Action = tool; e.Resource = success ? "Succeeded" : "Refused or failed"; e.Text = ""; e.Tags.Clear(); e.SourceReferences.Clear(); e.SupersedesId = ""; e.ContentHash = Hash(Encoding.UTF8.GetBytes(e.Action + "\n" + e.Resource)); e.ApprovalStatus = "Recorded call; outcome reported";
        SaveEvent(e, isPrivate);
    }
    /// <summary>
    /// Owner only. Returns the verified policy chain and every shared event that passes validation,
    /// as one JSON bundle.
    /// </summary>
    public byte[] ExportValidatedSharedMemory()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        RequireOwner();
        return Bytes(new Bundle(PolicyChain(), Entries(false).Select(p => p.Signed).ToList()));
    }
    /// <summary>
    /// Imports an exported bundle. Every policy is stored first, then PolicyChain rebuilds the
    /// chain and applies the rollback check, and only then are events validated against it. A bad
    /// policy signature or an event that fails validation throws and stops the remaining imports.
    /// Events already written stay stored.
    /// </summary>
    public void ImportValidatedSharedMemory(byte[] payload)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        if (payload.Length > 64L * 1024 * 1024) throw new InvalidDataException("Memory snapshot exceeds the safety limit.");
        var bundle = JsonSerializer.Deserialize<Bundle>(payload, Json) ?? throw new InvalidDataException("Invalid memory snapshot.");
        foreach (var policy in bundle.Policies) StoreIncomingPolicy(policy);
        PolicyChain();
        // Approvals are written last because validating one needs its target decision already in
        // the events folder. An event that cannot be decoded throws while sorting.
        foreach (var signed in bundle.Events.OrderBy(s => Decode<PortableProjectEvent>(s).Kind == "Approval" ? 1 : 0))
        {
            var e = ValidateEvent(signed, false);
            WriteNew(Path.Combine(local, "events", e.Id + ".json"), Bytes(signed));
        }
    }
    /// <summary>
    /// Stores only the signed policies from a bundle, then caches this device's transport key from
    /// the newest policy when it has one.
    /// </summary>
    public void ImportValidatedSharedPolicies(byte[] payload)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        if (payload.Length > 64L * 1024 * 1024) throw new InvalidDataException("Memory snapshot exceeds the safety limit.");
        var bundle = JsonSerializer.Deserialize<Bundle>(payload, Json) ?? throw new InvalidDataException("Invalid signed policy bundle.");
        foreach (var signed in bundle.Policies) StoreIncomingPolicy(signed);
        var policy = CurrentPolicy(); if (policy != null) RememberKey(policy);
    }
    /// <summary>
    /// Owner only. Signs a record holding the project id, the snapshot id and the base64 payload,
    /// then encrypts it under the current transport key. The snapshot id becomes part of the
    /// associated data.
    /// </summary>
    public byte[] SealDocumentSnapshot(byte[] payload, string snapshotId)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        RequireOwner(); ValidSnapshotId(snapshotId);
        if (payload.Length > 256L * 1024 * 1024) throw new InvalidDataException("Document snapshot exceeds 256 MiB.");
        var policy = CurrentPolicy() ?? throw new InvalidDataException("Missing signed project policy.");
        return Bytes(Encrypt(Sign(new DocumentSnapshot(settings.ProjectId, snapshotId, Convert.ToBase64String(payload))), snapshotId, policy.TransportKeyId));
    }
    /// <summary>
    /// Decrypts a sealed snapshot and accepts it only when it is signed by the pinned owner and
    /// names this project and the same id as its transport wrapper. The 512 MiB bound allows for
    /// two base64 layers: 256 MiB becomes about 341 MiB inside and about 455 MiB outside, plus
    /// JSON.
    /// </summary>
    public (byte[] Snapshot, string SnapshotId) OpenDocumentSnapshot(byte[] encrypted)
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        if (encrypted.Length > 512L * 1024 * 1024) throw new InvalidDataException("Encrypted snapshot exceeds safety limit.");
        var t = JsonSerializer.Deserialize<Transport>(encrypted, Json) ?? throw new InvalidDataException();
        var signed = Decrypt(t);
        if (!Verify(signed, settings.OwnerPublicKey)) throw new InvalidDataException("Snapshot publisher is not the pinned owner.");
        var d = Decode<DocumentSnapshot>(signed); ValidSnapshotId(d.SnapshotId);
        if (d.ProjectId != settings.ProjectId || d.SnapshotId != t.Id) throw new InvalidDataException("Snapshot project or version mismatch.");
        var payload = Convert.FromBase64String(d.PayloadBase64); if (payload.Length > 256L * 1024 * 1024) throw new InvalidDataException("Snapshot exceeds safety limit.");
        return (payload, d.SnapshotId);
    }

    /// <summary>
    /// One pass of exchange with the shared folder. Records that cannot be read, decrypted or
    /// verified are counted as refused instead of ending the sync. With no folder configured, or a
    /// folder that is missing, only the status text changes.
    /// </summary>
    public PortableSyncStatus Sync()
    {
        using var operationLock = PortableProjectLocalLock.Acquire(root);
        if (string.IsNullOrWhiteSpace(settings.SharedFolder)) { settings.LastSyncStatus = "Offline; local copy is available"; return GetStatus(); }
        if (!Directory.Exists(settings.SharedFolder)) { settings.LastSyncStatus = "Shared folder unavailable; queued local work retained"; return GetStatus(); }
        // Each project gets its own subfolder, named by project id, under the shared folder.
        string transport = Path.Combine(Path.GetFullPath(settings.SharedFolder), settings.ProjectId);
        RejectLinks(transport); Directory.CreateDirectory(transport); int refused = 0;
        // For policies and for requests: first pull every valid shared file into the local folder,
        // then push every valid local file out. The same content always gets the same file name,
        // so files already present are left as they are.
        foreach (var kind in new[] { "policies", "requests" })
        {
            string sharedKind = Path.Combine(transport, kind); Directory.CreateDirectory(sharedKind); RejectLinks(sharedKind);
            foreach (var file in Files(sharedKind)) try
            {
                var s = Read<Signed>(file);
                // Policies go through StoreIncomingPolicy. Requests are checked just as in
                // GetJoinRequests, then copied unchanged.
                if (kind == "policies") StoreIncomingPolicy(s); else { var r = Decode<PortableJoinRequest>(s); ValidId(r.Id); if (r.ProjectId != settings.ProjectId || r.DeviceId != PortableProjectIdentity.Fingerprint(r.PublicKey) || !Verify(s, r.PublicKey)) throw new InvalidDataException(); WriteNew(Path.Combine(local, kind, r.Id + ".json"), Bytes(s)); }
            }
            catch (Exception ex) when (DataError(ex)) { refused++; }
            foreach (var file in Files(Path.Combine(local, kind))) try
            {
                var s = Read<Signed>(file);
                string copyName;
                // The name matches StoreIncomingPolicy, for example revision 3 gives
                // "00000003-<sha256>.json", so a policy pushed back never creates a second copy.
                if (kind == "policies") { var p = Decode<PortableProjectPolicy>(s); if (p.ProjectId != settings.ProjectId || p.Revision < 1 || !Verify(s, settings.OwnerPublicKey)) throw new InvalidDataException(); copyName = p.Revision.ToString("D8") + "-" + Hash(Bytes(s)) + ".json"; }
                else { var r = Decode<PortableJoinRequest>(s); ValidId(r.Id); if (r.ProjectId != settings.ProjectId || r.DeviceId != PortableProjectIdentity.Fingerprint(r.PublicKey) || !Verify(s, r.PublicKey)) throw new InvalidDataException(); copyName = r.Id + ".json"; }
                WriteNew(Path.Combine(sharedKind, copyName), Bytes(s));
            }
            catch (Exception ex) when (DataError(ex)) { refused++; }
        }
        // Read after the policies are pulled, so a transport key sent in a new revision is cached
        // before events are decrypted.
        var policy = CurrentPolicy();
        if (policy != null) RememberKey(policy);
        string eventsPath = Path.Combine(transport, "events"); Directory.CreateDirectory(eventsPath); RejectLinks(eventsPath);
        var incoming = new List<(Transport T, Signed S, PortableProjectEvent E)>();
        // All incoming files are decrypted first. A file sealed under a key id this device has not
        // cached fails here and is counted as refused.
        foreach (var file in Files(eventsPath)) try { var t = Read<Transport>(file); var s = Decrypt(t); incoming.Add((t, s, Decode<PortableProjectEvent>(s))); } catch (Exception ex) when (DataError(ex)) { refused++; }
        // Approvals come last so that any decision they approve from the same batch is already on
        // disk.
        foreach (var event_ in incoming.OrderBy(p => p.E.Kind == "Approval" ? 1 : 0)) try
        {
            var t = event_.T; var s = event_.S; ValidId(t.Id); string localPath = Path.Combine(local, "events", t.Id + ".json");
            // A record already stored with identical bytes is only checked again and then skipped.
            if (File.Exists(localPath) && Bytes(Read<Signed>(localPath)).SequenceEqual(Bytes(s))) { ValidateEvent(s, false); continue; }
            // incoming true also requires the author to be permitted under the newest policy, so
            // events from a device revoked since then are refused. The inner id must equal the
            // transport id, so a record cannot be stored under another event's id.
            var e = ValidateEvent(s, true); if (e.Id != t.Id || t.ProjectId != settings.ProjectId) throw new InvalidDataException("Transport identity mismatch.");
            // When a different record already exists under this id, WriteNew throws and the event
            // counts as refused.
            WriteNew(Path.Combine(local, "events", e.Id + ".json"), Bytes(s));
        }
        catch (Exception ex) when (DataError(ex)) { refused++; }
        // Pushes this device's shared events that have no sent marker. RequireEventPermission
        // throws when there is no policy, so the policy! below is reached only when a policy
        // exists.
        foreach (var pending in Entries(false).Where(p => p.Event.Attribution.DeviceId == identity.DeviceId))
        {
            string sentPath = Path.Combine(personal, "sent", pending.Event.Id);
            if (File.Exists(sentPath)) continue;
            try
            {
                RequireEventPermission(policy, pending.Event);
                string remotePath = Path.Combine(eventsPath, pending.Event.Id + ".json");
                if (File.Exists(remotePath))
                {
                    // An existing remote file must decrypt to the same signed bytes. Otherwise it
                    // is treated as a collision.
                    if (!Bytes(Decrypt(Read<Transport>(remotePath))).SequenceEqual(Bytes(pending.Signed))) throw new InvalidDataException("Encrypted event collision.");
                }
                else WriteNew(remotePath, Bytes(Encrypt(pending.Signed, pending.Event.Id, policy!.TransportKeyId)));
                // The empty marker is written only after the remote file exists, so a failed push
                // leaves the event pending for the next sync.
                PortableProjectIdentity.WritePrivateProfileNew(sentPath, []);
            }
            catch (Exception ex) when (DataError(ex)) { refused++; }
        }
        // LastSyncUtc is set even when some records were refused. Connected in GetStatus still
        // needs the exact "Up to date" text.
        settings.LastSyncUtc = DateTime.UtcNow; settings.LastSyncStatus = refused == 0 ? "Up to date" : refused + " records refused or unavailable; newer policy applies to offline writes";
        return GetStatus();
    }
    /// <summary>
    /// Builds a new event with a fresh id, the current time, its scope and the revision of the
    /// current policy (0 when there is none). The label and identity kind come from the device's
    /// active membership when it has one, because ValidateEvent requires both to equal that
    /// membership's values.
    /// </summary>
    private PortableProjectEvent Event(string kind, string client, MemoryWriteContext context, bool personalEvent)
    {
        ValidateContext(context); var policy = CurrentPolicy(); var member = policy?.Members.FirstOrDefault(m => m.DeviceId == identity.DeviceId && !m.Revoked);
        return new PortableProjectEvent
        {
            Id = Guid.NewGuid().ToString("N"), ProjectId = settings.ProjectId, Utc = DateTime.UtcNow, Kind = kind, Scope = personalEvent ? "Personal" : "Shared", PolicyRevision = policy?.Revision ?? 0,
            DocumentVersionId = string.IsNullOrWhiteSpace(context.DocumentVersionId) ? settings.CurrentDocumentVersionId : context.DocumentVersionId, SourceReferences = context.SourceReferences.ToList(), SupersedesId = context.SupersedesId,
            Attribution = new PortableAttribution { DeviceId = identity.DeviceId, HumanProfileId = identity.HumanProfileId, HumanLabel = member?.HumanLabel ?? identity.HumanLabel, HumanIdentityKind = member?.HumanIdentityKind ?? "local-profile", MachineId = identity.MachineId, MachineName = Environment.MachineName, Client = Limit(client, 120), ClientVersion = Limit(context.ClientVersion, 80), Model = Limit(context.Model, 120), ModelProvider = Limit(context.ModelProvider, 120), Session = Limit(context.Session, 128) }
        };
    }
    /// <summary>
    /// Signs with this device's key. Personal events go to the profile's private-events folder
    /// through the private-profile writer, and shared events go to the project's events folder.
    /// </summary>
    private void SaveEvent(PortableProjectEvent e, bool isPrivate) => WriteNew(Path.Combine(isPrivate ? Path.Combine(personal, "private-events") : Path.Combine(local, "events"), e.Id + ".json"), Bytes(Sign(e)), isPrivate);
    /// <summary>
    /// Reads one log and skips any record that fails. A personal record must match this project,
    /// this device and the Personal scope, and verify under this identity's key. A shared record
    /// must pass ValidateEvent.
    /// </summary>
    private List<(PortableProjectEvent Event, Signed Signed)> Entries(bool isPrivate)
    {
        var result = new List<(PortableProjectEvent Event, Signed Signed)>();
        foreach (var file in Files(isPrivate ? Path.Combine(personal, "private-events") : Path.Combine(local, "events"))) try
        {
            if (isPrivate) PortableProjectIdentity.ProtectExistingPrivateProfileFile(file);
            var s = Read<Signed>(file); var e = isPrivate ? Decode<PortableProjectEvent>(s) : ValidateEvent(s, false);
            if (isPrivate && (e.ProjectId != settings.ProjectId || e.Attribution.DeviceId != identity.DeviceId || e.Scope != "Personal" || !Verify(s, identity.PublicKey))) throw new InvalidDataException();
            result.Add((e, s));
        }
        catch (Exception ex) when (DataError(ex)) { }
        return result;
    }
    /// <summary>
    /// Checks a signed shared event before it is used. It checks the required fields and their
    /// lengths, the kind-specific rules, the author's rights under the policy revision the event
    /// was created with, the signature under that member's key, that the label and identity kind
    /// match the membership, and the content hash. When incoming is true, the author must also
    /// still be permitted under the newest policy.
    /// </summary>
    private PortableProjectEvent ValidateEvent(Signed signed, bool incoming)
    {
        var e = Decode<PortableProjectEvent>(signed); ValidId(e.Id);
        if (e.Attribution == null || e.Text == null || e.Type == null || e.Tags == null || e.SourceReferences == null || e.SupersedesId == null || e.Attribution.Client == null || e.Attribution.Model == null || e.Attribution.Session == null) throw new InvalidDataException("Required portable event fields are missing.");
        // DeviceId must be exactly 64 hex digits. The profile and machine ids must be GUIDs in "N"
        // form.
        if (!Guid.TryParseExact(e.Attribution.HumanProfileId, "N", out _) || !Guid.TryParseExact(e.Attribution.MachineId, "N", out _) || e.Attribution.DeviceId == null || e.Attribution.DeviceId.Length != 64 || e.Attribution.DeviceId.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Attribution identifiers are invalid.");
        if (e.Attribution.HumanLabel == null || e.Attribution.HumanLabel.Length > 120 || e.Attribution.MachineName == null || e.Attribution.MachineName.Length > 255 || e.Attribution.ModelProvider == null || e.Attribution.ModelProvider.Length > 120 || e.Attribution.ClientVersion == null || e.Attribution.ClientVersion.Length > 80 || e.DocumentVersionId == null || e.DocumentVersionId.Length > 128 || e.SupersedesId.Length > 128 || e.OriginalAuthorship == null || e.OriginalAuthorship.Length > 120 || e.LegacyClient == null || e.LegacyClient.Length > 120 || e.LegacyNoteId == null || e.LegacyNoteId.Length > 128) throw new InvalidDataException("Attribution or origin metadata exceeds safety limits.");
        // Only the two local identity kinds and the fixed client-reported agent kind are accepted.
        // Any other value is refused.
        if (e.Attribution.AgentIdentityKind != "client-reported/unknown" || e.Attribution.HumanIdentityKind is not ("local-profile" or "owner-bound") || e.OriginalAuthorship is not ("" or "unknown (legacy)") || e.ApprovalStatus == null || e.ApprovalStatus.Length > 256) throw new InvalidDataException("Reported attribution cannot claim external identity verification.");
        if (e.Kind == "Memory" && (!ProjectMemoryStore.NoteTypes.Contains(e.Type) || e.Action != "" || e.Resource != "")) throw new InvalidDataException("Memory event type or action is invalid.");
        // Only Shared events of these four kinds can pass, so personal events never validate here.
        if (e.ProjectId != settings.ProjectId || e.Scope != "Shared" || e.Kind is not ("Memory" or "Brief" or "Audit" or "Approval")) throw new InvalidDataException("Only signed shared memory, briefs, explicit decision approval or restricted call audit events may be transported.");
        // The creation policy is found by revision number. An event made with no policy (revision
        // 0) has no match and is refused.
        var chain = PolicyChain().Select(Decode<PortableProjectPolicy>).ToList(); var policy = RequireEventPermission((chain.FirstOrDefault(p => p.Revision == e.PolicyRevision)) ?? throw new InvalidDataException("Missing signed creation policy."), e);
        // Each kind has its own hash: Approval hashes the target id, Audit hashes
        // "action\nresource", and the others hash "type\n" plus the trimmed, lowercased text.
        // These are the formulas used by the methods that write the events.
        string expectedHash = e.Kind == "Approval" ? Hash(Encoding.UTF8.GetBytes(e.Resource)) : e.Kind == "Audit" ? Hash(Encoding.UTF8.GetBytes(e.Action + "\n" + e.Resource)) : Hash(Encoding.UTF8.GetBytes(e.Type + "\n" + e.Text.Trim().ToLowerInvariant()));
        if (!Verify(signed, policy.PublicKey) || e.Attribution.HumanProfileId != policy.HumanProfileId || e.Attribution.HumanLabel != policy.HumanLabel || e.Attribution.HumanIdentityKind != policy.HumanIdentityKind || e.ContentHash != expectedHash) throw new InvalidDataException("Event signature, attribution or content is invalid.");
        if (e.Kind == "Audit") { if (!AuditActions.Contains(e.Action) || e.Resource is not ("Succeeded" or "Refused or failed") || e.Text.Length != 0 || e.Type.Length != 0 || e.Tags.Count != 0 || e.SourceReferences.Count != 0 || e.SupersedesId.Length != 0) throw new InvalidDataException("Audit cannot contain arbitrary shared memory or file contents."); }
        if (e.Kind == "Approval")
        {
            ValidId(e.Resource); if (e.Action != "ApproveDecision" || e.Text.Length != 0 || e.Type.Length != 0 || e.Tags.Count != 0 || e.SourceReferences.Count != 0 || e.SupersedesId.Length != 0) throw new InvalidDataException("Approval cannot contain arbitrary memory payloads.");
            bool targetExists = false;
            // Looks for the target decision in the local events folder and validates it too. The
            // approval is refused when the target is not found there.
            foreach (var file in Files(Path.Combine(local, "events"))) try { var t = Read<Signed>(file); var te = Decode<PortableProjectEvent>(t); if (te.Id == e.Resource && te.Kind == "Memory" && te.Type == "decision") { ValidateEvent(t, false); targetExists = true; break; } } catch (Exception ex) when (DataError(ex)) { }
            if (!targetExists) throw new InvalidDataException("Approval target decision is unavailable.");
        }
        // Only a Brief may list compacted ids. For every kind the list must exist, have at most
        // 10000 entries, and hold only GUIDs in "N" form.
        if (e.CompactedEventIds == null || e.CompactedEventIds.Count > 10000 || e.CompactedEventIds.Any(id => !Guid.TryParseExact(id, "N", out _)) || (e.Kind != "Brief" && e.CompactedEventIds.Count != 0)) throw new InvalidDataException("Invalid brief coverage metadata.");
        // A Brief's cutoff must parse, must not be later than the brief's own time, and must not
        // list any id twice.
        if (e.Kind == "Brief" && (e.Action != "CompactMemory" || e.Type != "summary" || !DateTime.TryParse(e.Resource, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var throughUtc) || throughUtc.ToUniversalTime() > e.Utc || e.CompactedEventIds.Distinct().Count() != e.CompactedEventIds.Count)) throw new InvalidDataException("Invalid signed brief or compaction cutoff.");
        if (e.Text.Length > (e.Kind == "Brief" ? 20000 : 2000) || e.Tags.Count > 8 || e.Tags.Any(t => t == null || t.Length > 40) || e.SourceReferences.Count > 32 || e.SourceReferences.Any(r => r == null || r.Length > 4096) || e.Attribution.Client.Length > 120 || e.Attribution.Model.Length > 120 || e.Attribution.Session.Length > 128) throw new InvalidDataException("Event fields exceed safety limits.");
        // Without any policy, LastOrDefault is null and the permission check throws.
        if (incoming) RequireEventPermission(chain.LastOrDefault(), e);
        return e;
    }
    /// <summary>
    /// The newest revision of the verified chain, or null when there is no chain.
    /// </summary>
    private PortableProjectPolicy? CurrentPolicy() { var s = PolicyChain().LastOrDefault(); return s == null ? null : Decode<PortableProjectPolicy>(s); }
    /// <summary>
    /// Collects the owner-signed policies of this project and links them from revision 1, whose
    /// PreviousHash is empty. Each later revision must carry the hash of the one before, and the
    /// walk stops at the first missing link. Two different policies at the same revision with the
    /// same parent are a conflict and throw.
    /// </summary>
    private List<Signed> PolicyChain()
    {
        var policies = new List<(Signed Signed, PortableProjectPolicy Policy)>();
        foreach (var file in Files(Path.Combine(local, "policies"))) try { var s = Read<Signed>(file); if (!Verify(s, settings.OwnerPublicKey)) continue; var p = Decode<PortableProjectPolicy>(s); if (p.ProjectId != settings.ProjectId) continue; policies.Add((s, p)); } catch (Exception ex) when (DataError(ex)) { }
        var chain = new List<Signed>();
        string previous = ""; int revision = 1;
        while (true)
        {
            var matches = policies.Where(p => p.Policy.Revision == revision && p.Policy.PreviousHash == previous).ToList(); if (matches.Count == 0) break;
            // Identical copies of the same policy hash alike and are not a conflict.
            if (matches.Select(p => Hash(Bytes(p.Signed))).Distinct().Count() != 1) throw new InvalidDataException("Owner policy has conflicting branches; manual resolution is required.");
            var policy = matches[0];
            if (policy.Policy.Members == null) throw new InvalidDataException("Policy membership is missing.");
            // Each member's DeviceId must be the fingerprint of its key, and only the pinned owner
            // key may hold the Owner role.
            foreach (var m in policy.Policy.Members) if (m == null || m.DeviceId != PortableProjectIdentity.Fingerprint(m.PublicKey) || m.Role is not ("Viewer" or "Contributor" or "Owner") || (m.Role == "Owner" && m.PublicKey != settings.OwnerPublicKey)) throw new InvalidDataException("Invalid owner membership policy.");
            // The link hash is taken over the serialized signed record, payload and signature
            // together, just like the hash in policy file names.
            chain.Add(policy.Signed); previous = Hash(Bytes(policy.Signed)); revision++;
        }
        // Keep an independent, per-device highest-revision watermark under the personal profile.
        string watermarkPath = Path.Combine(personal, "policy-watermark.json");
        var latest = chain.LastOrDefault();
        int latestRevision = latest == null ? 0 : Decode<PortableProjectPolicy>(latest).Revision; string latestHash = latest == null ? "" : Hash(Bytes(latest));
        bool advance = latestRevision > 0; RejectLinks(watermarkPath);
        // Rollback check: a shorter chain, or the same revision with a different hash, throws. For
        // example, with a watermark at revision 5 and revision 5's file removed, the chain ends at
        // 4 and every call that builds the chain throws. With no chain at all while a watermark
        // exists, it also throws.
        if (File.Exists(watermarkPath)) { PortableProjectIdentity.ProtectExistingPrivateProfileFile(watermarkPath); if (new FileInfo(watermarkPath).Length > 4096) throw new InvalidDataException("Private policy watermark exceeds its safety limit."); var w = Read<Watermark>(watermarkPath); if (latestRevision < w.Revision || (latestRevision == w.Revision && latestHash != w.Hash)) throw new InvalidDataException("Owner policy rollback detected; restore the latest signed policy before continuing."); advance = latestRevision > w.Revision; }
        // Moves forward only. Read-only callers such as GetStatus can therefore also update the
        // watermark.
        if (advance) WriteLocalReplace(watermarkPath, Bytes(new Watermark(latestRevision, latestHash)));
        return chain;
    }
    /// <summary>
    /// Returns an unsigned copy of the newest revision, linked to it and numbered one higher. Last
    /// throws when the chain is empty.
    /// </summary>
    private PortableProjectPolicy NextPolicy() { var chain = PolicyChain(); var p = Decode<PortableProjectPolicy>(chain.Last()); p.PreviousHash = Hash(Bytes(chain.Last())); p.Revision++; return p; }
    private void SavePolicy(PortableProjectPolicy policy) => StoreIncomingPolicy(Sign(policy));
    /// <summary>
    /// Accepts only owner-signed policies for this project. File names hold the revision and the
    /// hash, so two different policies at the same revision are both kept and PolicyChain then
    /// reports the conflict.
    /// </summary>
    private void StoreIncomingPolicy(Signed s) { if (!Verify(s, settings.OwnerPublicKey)) throw new InvalidDataException("Policy was not signed by the pinned owner."); var p = Decode<PortableProjectPolicy>(s); if (p.ProjectId != settings.ProjectId || p.Revision < 1) throw new InvalidDataException("Invalid policy project."); WriteNew(Path.Combine(local, "policies", p.Revision.ToString("D8") + "-" + Hash(Bytes(s)) + ".json"), Bytes(s)); }
    /// <summary>
    /// Owner is decided by key alone. Any other device gets its membership role, "Revoked", or
    /// "Viewer" when it is not listed or there is no policy.
    /// </summary>
    private string Role(PortableProjectPolicy? policy)
    {
        if (identity.PublicKey == settings.OwnerPublicKey) return "Owner";
        var m = policy?.Members.FirstOrDefault(m => m.DeviceId == identity.DeviceId);
        return m?.Revoked == true ? "Revoked" : m?.Role ?? "Viewer";
    }
    private void RequireOwner() { if (identity.PublicKey != settings.OwnerPublicKey) throw new UnauthorizedAccessException("Only the pinned owner signing device may approve, revoke or publish snapshots."); }
    /// <summary>
    /// Returns the active Contributor or Owner membership of the device. Viewers, revoked members,
    /// unlisted devices and a missing policy all throw.
    /// </summary>
    private static PortableMembership RequireContributor(PortableProjectPolicy? policy, string device) => policy?.Members.FirstOrDefault(m => m.DeviceId == device && !m.Revoked && m.Role is "Contributor" or "Owner") ?? throw new UnauthorizedAccessException("This device is Viewer or revoked; shared writing requires signed owner approval.");
    /// <summary>
    /// Audit events need any active membership. All other kinds need Contributor rights.
    /// </summary>
    private static PortableMembership RequireEventPermission(PortableProjectPolicy? policy, PortableProjectEvent e) => e.Kind == "Audit" ? policy?.Members.FirstOrDefault(m => m.DeviceId == e.Attribution.DeviceId && !m.Revoked) ?? throw new UnauthorizedAccessException("Shared call auditing requires a signed active device membership.") : RequireContributor(policy, e.Attribution.DeviceId);
    /// <summary>
    /// Caches this device's copy of the policy's transport key under its key id, once. A cached
    /// file that already exists is only checked for its 32-byte size. Nothing is written when the
    /// device is not an active member or has no key copy.
    /// </summary>
    private void RememberKey(PortableProjectPolicy policy)
    {
        var m = policy.Members.FirstOrDefault(m => m.DeviceId == identity.DeviceId && !m.Revoked);
        if (m == null || string.IsNullOrEmpty(m.EncryptedTransportKey)) return;
        string path = KeyPath(policy.TransportKeyId); RejectLinks(path);
        if (File.Exists(path)) { PortableProjectIdentity.ProtectExistingPrivateProfileFile(path); if (new FileInfo(path).Length != 32) throw new InvalidDataException("Local transport key must contain exactly 32 bytes."); return; }
        var key = identity.Decrypt(Convert.FromBase64String(m.EncryptedTransportKey)); if (key.Length != 32) throw new InvalidDataException("Invalid transport key.");
        PortableProjectIdentity.WritePrivateProfileNew(path, key);
    }
    /// <summary>
    /// The key id must be a GUID in "N" form, so the file name stays inside the keys folder.
    /// </summary>
    private string KeyPath(string id) { ValidId(id); return Path.Combine(personal, "keys", id + ".key"); }
    /// <summary>
    /// First caches the current policy's key, then reads the requested key id. When no key file
    /// exists for that id, the call fails. In Sync that failure counts as a refused record.
    /// </summary>
    private byte[] GetKey(string id)
    {
        var policy = CurrentPolicy();
        if (policy != null) RememberKey(policy);
        string path = KeyPath(id);
        RejectLinks(path); PortableProjectIdentity.ProtectExistingPrivateProfileFile(path);
        if (new FileInfo(path).Length != 32) throw new InvalidDataException("Local transport key must contain exactly 32 bytes.");
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// AES-GCM with a random 12-byte nonce and a 16-byte tag. The associated data is
    /// "projectId:id:keyId", so a ciphertext presented with a different project, record id or key
    /// id fails the tag check on decryption.
    /// </summary>
    private Transport Encrypt(Signed signed, string id, string keyId)
    {
        byte[] plain = Bytes(signed), cipher = new byte[plain.Length], nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16];
        using var aes = new AesGcm(GetKey(keyId), 16); aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(settings.ProjectId + ":" + id + ":" + keyId));
        return new(settings.ProjectId, id, keyId, Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(cipher));
    }
    /// <summary>
    /// Accepts an event id in GUID "N" form or a 64-hex snapshot id, and a GUID key id. It rebuilds
    /// the same associated data from the transport fields before decrypting.
    /// </summary>
    private Signed Decrypt(Transport t)
    {
        if (!Guid.TryParseExact(t.Id, "N", out _)) ValidSnapshotId(t.Id);
        ValidId(t.KeyId);
        if (t.ProjectId != settings.ProjectId) throw new InvalidDataException();
        var cipher = Convert.FromBase64String(t.Ciphertext);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(GetKey(t.KeyId), 16);
        aes.Decrypt(Convert.FromBase64String(t.Nonce), cipher, Convert.FromBase64String(t.Tag), plain, Encoding.UTF8.GetBytes(t.ProjectId + ":" + t.Id + ":" + t.KeyId));
        return JsonSerializer.Deserialize<Signed>(plain, Json) ?? throw new InvalidDataException();
    }
    /// <summary>
    /// The payload is serialized once and kept as a string. Verify later checks exactly those UTF-8
    /// bytes instead of serializing again.
    /// </summary>
    private Signed Sign<T>(T data)
    {
        var payload = JsonSerializer.Serialize(data);
        return new Signed(payload, Convert.ToBase64String(identity.Sign(Encoding.UTF8.GetBytes(payload))));
    }
    private static bool Verify(Signed s, string publicKey) => PortableProjectIdentity.Verify(publicKey, Encoding.UTF8.GetBytes(s.Payload), Convert.FromBase64String(s.Signature));
    /// <summary>
    /// A JSON null payload is turned into InvalidDataException, so callers never get null.
    /// </summary>
    private static T Decode<T>(Signed s) => JsonSerializer.Deserialize<T>(s.Payload, Json) ?? throw new InvalidDataException();
    /// <summary>
    /// Used both for file contents and as input to hashes, so hashes of a Signed record depend on
    /// this default serialization.
    /// </summary>
    private static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);
    /// <summary>
    /// Refuses links and files over 1 MiB before reading. A JSON null becomes InvalidDataException.
    /// </summary>
    private static T Read<T>(string path) { RejectLinks(path); var info = new FileInfo(path); if (info.Length > MaxRecordBytes) throw new InvalidDataException("Portable record exceeds safety limit."); return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException(); }
    /// <summary>
    /// Write-once storage. Writing the same bytes to an existing file does nothing, and different
    /// bytes throw, leaving the existing file as it was. If creating the file fails because it
    /// appeared in the meantime, the same comparison is made.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes, bool privateProfile = false)
    {
        RejectLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
        {
            if (privateProfile) PortableProjectIdentity.ProtectExistingPrivateProfileFile(path);
            if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new InvalidDataException("Immutable portable record collision; existing content was preserved."); return;
        }
        try
        {
            if (privateProfile) PortableProjectIdentity.WritePrivateProfileNew(path, bytes); else PortableProjectIdentity.WriteSecretNew(path, bytes);
        }
        catch (IOException) when (File.Exists(path))
        {
            if (privateProfile) PortableProjectIdentity.ProtectExistingPrivateProfileFile(path);
            if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new InvalidDataException("Immutable portable record collision.");
        }
    }
    /// <summary>
    /// Writes a temporary file next to the target, then moves it over the target. The temporary
    /// file is deleted if any step fails.
    /// </summary>
    private static void WriteLocalReplace(string path, byte[] bytes)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { PortableProjectIdentity.WritePrivateProfileNew(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Lists top-level *.json files in ordinal order, so they are processed in the same order every
    /// time. Taking one more than the limit detects an oversized folder without enumerating all of
    /// it. A missing folder gives an empty list.
    /// </summary>
    private static IEnumerable<string> Files(string folder) { RejectLinks(folder); if (!Directory.Exists(folder)) return Array.Empty<string>(); var files = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly).Take(MaxRecordsPerFolder + 1).ToArray(); if (files.Length > MaxRecordsPerFolder) throw new InvalidDataException($"Portable folder exceeds {MaxRecordsPerFolder} records. Queued local work was preserved; archive or resolve the transport before retrying."); long total = 0; foreach (var file in files) { total += new FileInfo(file).Length; if (total > MaxRecordFolderBytes) throw new InvalidDataException("Portable record folder exceeds 64 MiB. Queued local work was preserved; archive or resolve the transport before retrying."); } Array.Sort(files, StringComparer.Ordinal); return files; }
    /// <summary>
    /// Null fields count as length 0. Source references are checked by the callers instead.
    /// </summary>
    private static void ValidateContext(MemoryWriteContext context)
    {
        if ((context.Session?.Length ?? 0) > 128 || (context.ClientVersion?.Length ?? 0) > 80 || (context.Model?.Length ?? 0) > 120 || (context.ModelProvider?.Length ?? 0) > 120 || (context.DocumentVersionId?.Length ?? 0) > 128 || (context.SupersedesId?.Length ?? 0) > 128)
            throw new ArgumentException("Reported context exceeds the supported field limits; no event was written.");
    }
    /// <summary>
    /// "Private" is accepted as another name for "Personal", ignoring case. Null or any other value
    /// throws.
    /// </summary>
    private static string NormalizeScope(string scope) { if (string.Equals(scope, "Shared", StringComparison.OrdinalIgnoreCase)) return "Shared"; if (string.Equals(scope, "Personal", StringComparison.OrdinalIgnoreCase) || string.Equals(scope, "Private", StringComparison.OrdinalIgnoreCase)) return "Personal"; throw new ArgumentException("Memory scope must be Shared or Personal."); }
    private static void ValidId(string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid portable record identity."); }
    /// <summary>
    /// Only digits and the lowercase letters a to f are allowed, 64 of them.
    /// </summary>
    private static void ValidSnapshotId(string id) { if (id == null || id.Length != 64 || id.Any(c => c is < '0' or > '9' and not (>= 'a' and <= 'f'))) throw new InvalidDataException("Snapshot identity must be a lowercase SHA256 hash."); }
    /// <summary>
    /// 64 lowercase hex characters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Null or blank becomes "unknown", and other values are trimmed and then cut. For example, "
    /// abc  " with max 2 gives "ab".
    /// </summary>
    private static string Limit(string value, int max) { value = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim(); return value.Length <= max ? value : value[..max]; }
    /// <summary>
    /// Adds a separator before the prefix test, so "C:\proj" is not taken to contain "C:\project2".
    /// Case is ignored.
    /// </summary>
    private static bool Within(string parent, string child) { var a = Path.GetFullPath(parent); var b = Path.GetFullPath(child); return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(Path.TrimEndingDirectorySeparator(a) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Refuses a link at the path itself or at any folder above it.
    /// </summary>
    private static void RejectLinks(string path)
    {
        var full = Path.GetFullPath(path); var leaf = new FileInfo(full); if (leaf.LinkTarget != null) throw new InvalidDataException("Symbolic links are not allowed in portable state or transport paths.");
        for (var item = new DirectoryInfo(full); item != null; item = item.Parent) if (item.LinkTarget != null) throw new InvalidDataException("Symbolic links are not allowed in portable state or transport paths.");
    }
    /// <summary>
    /// These exception types mark a record as bad or unavailable. Loops that catch them skip or
    /// count that record and go on.
    /// </summary>
    private static bool DataError(Exception e) => e is JsonException or InvalidDataException or CryptographicException or FormatException or UnauthorizedAccessException or IOException or ArgumentException;
    /// <summary>
    /// Creates the three local record folders. Links are checked on the portable folder first.
    /// </summary>
    private void EnsureLocalDirectories() { RejectLinks(local); foreach (var d in new[] { "events", "policies", "requests" }) Directory.CreateDirectory(Path.Combine(local, d)); }
    /// <summary>
    /// Copies event fields into a note. Compacted and ApprovalStatus are filled in by ReadMemory.
    /// </summary>
    private static MemoryNote Note(PortableProjectEvent e) => new() { Id = e.Id, Utc = e.Utc, Type = e.Type, Text = e.Text, Tags = e.Tags, Client = e.Attribution.Client, Hash = e.ContentHash, Attribution = e.Attribution, DocumentVersionId = e.DocumentVersionId, SourceReferences = e.SourceReferences, Scope = e.Scope, SupersedesId = e.SupersedesId, OriginalAuthorship = e.OriginalAuthorship, LegacyUtc = e.LegacyUtc, LegacyClient = e.LegacyClient, LegacyNoteId = e.LegacyNoteId };
    /// <summary>
    /// Payload is the exact JSON that was signed, and Signature is the base64 signature over its
    /// UTF-8 bytes.
    /// </summary>
    private sealed record Signed(string Payload, string Signature);
    /// <summary>
    /// Nonce, Tag and Ciphertext are base64. ProjectId, Id and KeyId form the associated data.
    /// </summary>
    private sealed record Transport(string ProjectId, string Id, string KeyId, string Nonce, string Tag, string Ciphertext);
    /// <summary>
    /// The export and import format: the policy chain and the shared signed events.
    /// </summary>
    private sealed record Bundle(List<Signed> Policies, List<Signed> Events);
    /// <summary>
    /// The signed content of a sealed snapshot. SnapshotId must equal the id in its transport
    /// wrapper.
    /// </summary>
    private sealed record DocumentSnapshot(string ProjectId, string SnapshotId, string PayloadBase64);
    /// <summary>
    /// The highest policy revision and hash seen on this device, kept in the private profile.
    /// </summary>
    private sealed record Watermark(int Revision, string Hash);
}

/// <summary>Who wrote a portable event: the signing device and its profile, plus what the client reported.</summary>
public sealed class PortableAttribution
{
    /// <summary>
    /// Must be 64 hex digits and, for shared events, the member whose key verifies the signature.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string HumanProfileId { get; set; } = "";
    public string HumanLabel { get; set; } = "";
    /// <summary>"local-profile" or "owner-bound"; never an externally verified identity.</summary>
    public string HumanIdentityKind { get; set; } = "local-profile";
    /// <summary>Assistant details are only ever reported by the client.</summary>
    public string AgentIdentityKind { get; set; } = "client-reported/unknown";
    /// <summary>
    /// Must be a GUID in "N" form for the event to validate.
    /// </summary>
    public string MachineId { get; set; } = "";
    /// <summary>
    /// Taken from Environment.MachineName when written, and limited to 255 characters when
    /// validated.
    /// </summary>
    public string MachineName { get; set; } = "";
    /// <summary>
    /// Stored after Limit, so it is at most 120 characters and "unknown" when blank.
    /// </summary>
    public string Client { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string Model { get; set; } = "";
    public string ModelProvider { get; set; } = "";
    public string Session { get; set; } = "";
}

/// <summary>One signed record of the portable event log: Memory, Brief, Audit or Approval.</summary>
public sealed class PortableProjectEvent
{
    /// <summary>
    /// A GUID in "N" form, also used as the record's file name.
    /// </summary>
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public DateTime Utc { get; set; }
    public string Kind { get; set; } = "";
    public string Scope { get; set; } = "Shared";
    /// <summary>
    /// The policy revision in force when the event was written, or 0 when there was none.
    /// Validation looks up this revision.
    /// </summary>
    public int PolicyRevision { get; set; }
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string Action { get; set; } = "";
    /// <summary>
    /// Holds the approved event id for approvals, the outcome for audits, and the cutoff for
    /// briefs. It stays empty for memory notes.
    /// </summary>
    public string Resource { get; set; } = "";
    /// <summary>
    /// Hash of the content by kind, recomputed and compared in ValidateEvent.
    /// </summary>
    public string ContentHash { get; set; } = "";
    public string DocumentVersionId { get; set; } = "";
    public List<string> SourceReferences { get; set; } = new();
    public string SupersedesId { get; set; } = "";
    /// <summary>
    /// Non-empty only on Brief events, listing the note ids that brief covers in its own scope.
    /// </summary>
    public List<string> CompactedEventIds { get; set; } = new();
    public PortableAttribution Attribution { get; set; } = new();
    public string OriginalAuthorship { get; set; } = "";
    public string LegacyClient { get; set; } = "";
    public string LegacyNoteId { get; set; } = "";
    public DateTime? LegacyUtc { get; set; }
    /// <summary>
    /// Overwritten when read by ReadMemory and GetActivity, so the stored value is not used as the
    /// status.
    /// </summary>
    public string ApprovalStatus { get; set; } = "Approval not established";
}

/// <summary>Owner-signed membership list; each revision links to the hash of the one before.</summary>
public sealed class PortableProjectPolicy
{
    public string ProjectId { get; set; } = "";
    public int Revision { get; set; }
    /// <summary>
    /// Empty for revision 1. Otherwise the hash of the previous signed revision.
    /// </summary>
    public string PreviousHash { get; set; } = "";
    /// <summary>
    /// A GUID in "N" form naming the cached key file. RevokeDevice replaces it with a new one.
    /// </summary>
    public string TransportKeyId { get; set; } = "";
    public List<PortableMembership> Members { get; set; } = new();
}

/// <summary>
/// One device's entry in a policy: its key, role and copy of the transport key. DeviceId must be
/// the fingerprint of PublicKey.
/// </summary>
public sealed class PortableMembership
{
    public string DeviceId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string HumanProfileId { get; set; } = "";
    public string HumanLabel { get; set; } = "";
    public string HumanIdentityKind { get; set; } = "local-profile";
    /// <summary>Viewer, Contributor or Owner.</summary>
    public string Role { get; set; } = "Viewer";
    /// <summary>The transport key encrypted to this member's public key; blank once revoked.</summary>
    public string EncryptedTransportKey { get; set; } = "";
    /// <summary>
    /// Revoked members stay listed, so Role can report "Revoked".
    /// </summary>
    public bool Revoked { get; set; }
}

/// <summary>A device's self-signed request to join a portable project.</summary>
public sealed class PortableJoinRequest
{
    /// <summary>
    /// A GUID in "N" form, used as the request file name.
    /// </summary>
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Accepted only when it equals the fingerprint of PublicKey.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string HumanProfileId { get; set; } = "";
    public string HumanLabel { get; set; } = "";
    /// <summary>
    /// RequestAccess allows only Viewer or Contributor. ApproveDevice grants the role it is given
    /// rather than this value.
    /// </summary>
    public string RequestedRole { get; set; } = "";
}

/// <param name="PendingCount">This device's shared events not yet copied to the shared folder.</param>
/// <param name="Connected">True only when the shared folder is reachable and the last sync was clean.</param>
public sealed record PortableSyncStatus(int PendingCount, DateTime? LastSyncUtc, string Message, bool Connected, string Role);
