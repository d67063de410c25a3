/*
 * Stores each paired device's global project-access grant in a JSON file next to the
 * trusted-device settings, and decides whether a device may use a capability on a project. Every
 * public call runs under an in-process lock that all instances for the same file share. Changes
 * also hold an exclusive lock file and re-read the document before editing it. Each grant keeps
 * copies of the paired identity's certificate, key and pairing time, and Authorize denies the
 * request once the current identity stops matching them. A file that fails validation sets
 * ConfigurationError, which makes Authorize deny every request and makes changes throw instead of
 * overwriting the file.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace FileToolsLocal.Core;

public sealed class DeviceAccessPolicyStore
{
    /// <summary>
    /// One lock object per policy file path, shared by every instance in the process. Two stores
    /// built on the same folder therefore serialize against each other. PathComparer decides which
    /// paths count as the same file.
    /// </summary>
    private static readonly ConcurrentDictionary<string,object> Gates=new(ProjectAssetService.PathComparer);
    private readonly SecureLanSettingsStore _trust;
    private readonly object _gate;
    public string Path { get; }
    public Func<string,LanSharedProject>? ProjectResolver { get; set; }
    /// <summary>
    /// Each Read sets this. It is empty after a valid read or when the file is missing, and
    /// otherwise holds the failure text.
    /// </summary>
    public string ConfigurationError { get; private set; }="";
    public DeviceAccessPolicyStore(SecureLanSettingsStore trust){_trust=trust;Path=System.IO.Path.Combine(trust.Folder,"device-access-policy.json");_gate=Gates.GetOrAdd(Path,_=>new());}
    /// <summary>
    /// Grants are cloned through a JSON round trip. An unreadable file yields an empty list, not an
    /// exception.
    /// </summary>
    public IReadOnlyList<DeviceAccessGrant> ListGrants(){lock(_gate) return Read().Grants.Select(Clone).ToArray();}
    public DeviceAccessGrant? GetGrant(string deviceId)=>ListGrants().FirstOrDefault(g=>g.DeviceId==deviceId);
    /// <summary>
    /// Replaces the device's grant with a copy of requested whose identity fields are overwritten
    /// from the trusted-device record, so the caller controls only the permission fields.
    /// expectedEpoch gives optimistic concurrency: a missing grant reads as "", so passing "" means
    /// "expect no grant yet". Returns a clone that carries the new epoch.
    /// </summary>
    public DeviceAccessGrant SaveGrant(string deviceId,DeviceAccessGrant requested,string? expectedEpoch=null,DateTime? expectedPairedAtUtc=null)
    {
        ArgumentNullException.ThrowIfNull(requested);
        lock(_gate)
        {
            // The lock file serializes against other processes, which the in-process lock cannot
            // do. Reading after taking it makes the edit start from the latest written document.
            using var mutation=AcquireMutationLease();
            // The guard runs after Read so a corrupt file is never replaced by a document built
            // from Read's empty fallback.
            var doc=Read();ThrowIfBlocked();
            if(expectedEpoch is not null)
            {
                var current=doc.Grants.FirstOrDefault(g=>g.DeviceId==deviceId)?.Epoch??"";
                if(current!=expectedEpoch)throw new InvalidOperationException("Device access changed while it was being reviewed. Reload the current approval before saving.");
            }
            var identity=_trust.Load().TrustedDevices.FirstOrDefault(d=>d.DeviceId==deviceId)
                ?? throw new InvalidOperationException("Pair and verify this computer before approving project access.");
            if(expectedPairedAtUtc is not null&&identity.PairedAtUtc!=expectedPairedAtUtc.Value)
                throw new InvalidOperationException("The paired identity changed while access was being reviewed. Reload the current device before saving.");
            // Only general RSA PSS pairings qualify. A pairing that carries an invitation project
            // id is rejected even when its algorithm matches.
            if(identity.KeyAlgorithm!=LanKeyAlgorithm.RsaX509PssSha256
                ||!string.IsNullOrEmpty(identity.InvitationProjectId))
                throw new InvalidOperationException("Submission-only and project-invitation pairings cannot receive global device access. Pair this computer through general device pairing first.");
            if(string.IsNullOrWhiteSpace(identity.CertificateSha256)||string.IsNullOrWhiteSpace(identity.DeviceId))
                throw new InvalidOperationException("The paired identity is incomplete.");
            var grant=Clone(requested);
            grant.DeviceId=identity.DeviceId;grant.DeviceName=identity.DeviceName;grant.CertificateSha256=identity.CertificateSha256;
            grant.KeyAlgorithm=identity.KeyAlgorithm;grant.PublicKeyBase64=identity.PublicKeyBase64??"";grant.PairedAtUtc=identity.PairedAtUtc;
            // A new epoch on every save makes any job or review that captured the old epoch fail
            // Authorize with stale_grant.
            grant.Epoch=Guid.NewGuid().ToString("N");grant.UpdatedUtc=DateTime.UtcNow;
            // Normalize throws on a null list, more than 10000 ids, or any blank id or id over 200
            // characters. It then removes duplicates and sorts ordinally, so ["b","a","b"] becomes
            // ["a","b"].
            grant.IncludedProjectIds=Normalize(grant.IncludedProjectIds);grant.ExcludedProjectIds=Normalize(grant.ExcludedProjectIds);
            // Removing before adding keeps one grant per device, and Read rejects the file if
            // device ids are duplicated.
            doc.Grants.RemoveAll(g=>g.DeviceId==deviceId);doc.Grants.Add(grant);Write(doc);return Clone(grant);
        }
    }
    /// <summary>
    /// Moves the project from inclusions to exclusions in every grant. This is allowed only when
    /// ProjectResolver returns a locally owned project with exactly this id, so with no resolver
    /// set it always throws. A grant that already excludes the project and does not include it is
    /// left unchanged.
    /// </summary>
    public void ExcludeProjectFromAllGrants(string projectId)
    {
        if(string.IsNullOrWhiteSpace(projectId)||projectId.Length>200)throw new ArgumentException("Choose a valid project identifier.",nameof(projectId));
        lock(_gate)
        {
            using var mutation=AcquireMutationLease();
            var doc=Read();ThrowIfBlocked();
            var project=ProjectResolver?.Invoke(projectId)
                ??throw new InvalidOperationException("Only the original owner can remove a project from all device grants.");
            if(project.ProjectId!=projectId||!project.IsLocallyOwned)
                throw new InvalidOperationException("Only the original owner can remove a project from all device grants.");
            var written=false;
            foreach(var grant in doc.Grants)
            {
                var removed=grant.IncludedProjectIds.RemoveAll(id=>id==projectId)>0;
                var added=!grant.ExcludedProjectIds.Contains(projectId,StringComparer.Ordinal);
                if(added)grant.ExcludedProjectIds.Add(projectId);
                // Only changed grants get a new epoch, so jobs for unaffected devices stay valid.
                // The file is written only if some grant changed.
                if(removed||added){grant.ExcludedProjectIds=Normalize(grant.ExcludedProjectIds);grant.Epoch=Guid.NewGuid().ToString("N");grant.UpdatedUtc=DateTime.UtcNow;written=true;}
            }
            if(written)Write(doc);
        }
    }
    /// <summary>
    /// Disables rather than deletes. If no grant exists, a disabled grant is built from the current
    /// paired identity so the revocation is still recorded. Either way the epoch changes.
    /// </summary>
    public void Revoke(string deviceId)
    {
        lock(_gate)
        {
            using var mutation=AcquireMutationLease();
            var doc=Read();ThrowIfBlocked();
            var grant=doc.Grants.FirstOrDefault(g=>g.DeviceId==deviceId);
            if(grant is null)
            {
                var identity=_trust.Load().TrustedDevices.FirstOrDefault(d=>d.DeviceId==deviceId)
                    ?? throw new InvalidOperationException("The selected device is no longer paired.");
                grant=new DeviceAccessGrant
                {
                    DeviceId=identity.DeviceId,DeviceName=identity.DeviceName,
                    CertificateSha256=identity.CertificateSha256,KeyAlgorithm=identity.KeyAlgorithm,
                    PublicKeyBase64=identity.PublicKeyBase64??"",PairedAtUtc=identity.PairedAtUtc
                };
                doc.Grants.Add(grant);
            }
            grant.Enabled=false;grant.Epoch=Guid.NewGuid().ToString("N");grant.UpdatedUtc=DateTime.UtcNow;Write(doc);
        }
    }
    /// <summary>
    /// An unset resolver or an unknown id gives a null project, which leads to
    /// owner_authority_required unless an earlier check denies first.
    /// </summary>
    public DeviceAccessDecision Authorize(string deviceId,string projectId,DeviceAccessCapability capability,string? expectedEpoch=null)
        =>Authorize(deviceId,ProjectResolver?.Invoke(projectId),capability,expectedEpoch);
    /// <summary>
    /// Checks run in a fixed order and the first failure wins: capability, readable policy, grant
    /// present, identity unchanged, enabled, epoch, locally owned project, project scope,
    /// capability flag. Each denial after the grant lookup carries the grant's current epoch. No
    /// lock file is taken, because nothing is written.
    /// </summary>
    public DeviceAccessDecision Authorize(string deviceId,LanSharedProject? project,DeviceAccessCapability capability,
        string? expectedEpoch=null)
    {
        lock(_gate)
        {
            if(!Enum.IsDefined(capability))return Denied("invalid_capability","This capability is not supported.");
            var doc=Read();
            // This is checked after Read because Read is what sets it.
            if(!string.IsNullOrEmpty(ConfigurationError))return Denied("policy_unavailable",ConfigurationError);
            var grant=doc.Grants.FirstOrDefault(g=>g.DeviceId==deviceId);
            if(grant is null)return Denied("no_grant","This device has no global access grant.");
            var identity=_trust.Load().TrustedDevices.FirstOrDefault(d=>d.DeviceId==deviceId);
            // Re-pairing the same device id changes the pairing time or key. Access then stays
            // denied until a new grant is saved from the new identity.
            if(identity is null||identity.ProjectAccessPending
                ||identity.KeyAlgorithm!=LanKeyAlgorithm.RsaX509PssSha256
                ||!string.IsNullOrEmpty(identity.InvitationProjectId)
                ||identity.CertificateSha256!=grant.CertificateSha256||identity.KeyAlgorithm!=grant.KeyAlgorithm
                ||(identity.PublicKeyBase64??"")!=grant.PublicKeyBase64||identity.PairedAtUtc!=grant.PairedAtUtc)
                return Denied("identity_changed","The paired identity was revoked or replaced.",grant.Epoch);
            if(!grant.Enabled)return Denied("revoked","Project access for this device is revoked.",grant.Epoch);
            // A null expectedEpoch skips this check, and the comparison is ordinal.
            if(expectedEpoch is not null&&!string.Equals(expectedEpoch,grant.Epoch,StringComparison.Ordinal))return Denied("stale_grant","The project grant changed after this job was created.",grant.Epoch);
            if(project is null||string.IsNullOrWhiteSpace(project.ProjectId)||!project.IsLocallyOwned)
                return Denied("owner_authority_required","Global grants cannot elevate shared or imported project authority.",grant.Epoch);
            // Exclusion outranks everything else. With AllOwnedProjects true and Excluded ["p1"],
            // p1 is denied and p2 is allowed. With AllOwnedProjects false, only ids in
            // IncludedProjectIds pass.
            if(grant.ExcludedProjectIds.Contains(project.ProjectId,StringComparer.Ordinal)
                ||(!grant.AllOwnedProjects&&!grant.IncludedProjectIds.Contains(project.ProjectId,StringComparer.Ordinal)))
                return Denied("project_not_granted","This project is excluded from device access.",grant.Epoch);
            // Any capability without an arm is denied. In the reason below, the default text
            // covers DataAccess.
            var allowed=capability switch
            {
                DeviceAccessCapability.DataAccess=>grant.DataAccess,
                DeviceAccessCapability.Processing=>grant.AllowProcessing,
                DeviceAccessCapability.MemoryRead=>grant.MemoryRead,
                DeviceAccessCapability.MemoryContribute=>grant.MemoryContribute,
                _=>false
            };
            var reason=capability switch
            {
                DeviceAccessCapability.Processing=>"Processing permission is disabled.",
                DeviceAccessCapability.MemoryRead=>"Reading shared project memory is disabled.",
                DeviceAccessCapability.MemoryContribute=>"Contributing to shared project memory is disabled.",
                _=>"Data access is disabled."
            };
            return allowed?new DeviceAccessDecision(true,grant.Epoch,"",""):Denied("capability_not_granted",reason,grant.Epoch);
        }
    }
    private static DeviceAccessDecision Denied(string code,string reason,string epoch="")=>new(false,epoch,code,reason);
    /// <summary>
    /// A missing file gives an empty document with no error. It rejects links, files over 4 MiB, a
    /// schema other than 1, more than 2000 grants, any grant with a blank device id or epoch or
    /// null id lists, and duplicate device ids. Every failure except OutOfMemoryException becomes
    /// ConfigurationError plus an empty document.
    /// </summary>
    private Document Read()
    {
        ConfigurationError="";
        try
        {
            if(!File.Exists(Path))return new Document();
            InventoryExportService.RejectLinks(Path);
            if(new FileInfo(Path).Length>4L*1024*1024)throw new InvalidDataException("Device policies exceed their size limit.");
            var doc=JsonSerializer.Deserialize<Document>(File.ReadAllBytes(Path))
                ?? throw new InvalidDataException("Device policies are empty.");
            if(doc.SchemaVersion!=1||doc.Grants is null||doc.Grants.Count>2000
                ||doc.Grants.Any(g=>g is null||string.IsNullOrWhiteSpace(g.DeviceId)||string.IsNullOrWhiteSpace(g.Epoch)
                    ||g.IncludedProjectIds is null||g.ExcludedProjectIds is null)
                ||doc.Grants.Select(g=>g.DeviceId).Distinct(StringComparer.Ordinal).Count()!=doc.Grants.Count)
                throw new InvalidDataException("Device policy format is invalid.");
            return doc;
        }
        catch(Exception ex) when(ex is not OutOfMemoryException)
        {
            ConfigurationError="Device policies could not be read; global access is disabled: "+ex.Message;
            return new Document();
        }
    }
    /// <summary>
    /// Applies the same 2000-grant and 4 MiB limits as Read, so a file written here passes the next
    /// read. The blocked check is repeated here for every caller.
    /// </summary>
    private void Write(Document document)
    {
        ThrowIfBlocked();
        if(document.Grants.Count>2000)throw new InvalidOperationException("The device grant limit was reached.");
        var bytes=JsonSerializer.SerializeToUtf8Bytes(document,new JsonSerializerOptions{WriteIndented=true});
        if(bytes.Length>4*1024*1024)throw new InvalidOperationException("Device policies exceed their size limit.");
        InventoryExportService.WriteAtomic(Path,bytes,true);
        SecureFilePermissions.TryRestrictToCurrentUser(Path);
    }
    /// <summary>
    /// Opens the .lock file with FileShare.None, retrying every 15 ms. After about 2 seconds the
    /// IOException reaches the caller. Disposing the returned stream releases the lease, and the
    /// lock file itself is left on disk.
    /// </summary>
    private IDisposable AcquireMutationLease()
    {
        var lockPath=Path+".lock";
        InventoryExportService.RejectLinks(lockPath);
        var deadline=DateTime.UtcNow.AddSeconds(2);
        while(true)
        {
            try{return new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
            catch(IOException) when(DateTime.UtcNow<deadline){Thread.Sleep(15);}
        }
    }
    /// <summary>
    /// Turns a failed read into an exception on the paths that would write.
    /// </summary>
    private void ThrowIfBlocked(){if(!string.IsNullOrEmpty(ConfigurationError))throw new InvalidOperationException(ConfigurationError);}    private static List<string> Normalize(List<string>? ids)
    {
        if(ids is null||ids.Count>10000||ids.Any(id=>string.IsNullOrWhiteSpace(id)||id.Length>200))
            throw new InvalidOperationException("Choose valid project identifiers.");
        return ids.Distinct(StringComparer.Ordinal).OrderBy(id=>id,StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Deep copy through JSON, so only serialized properties survive.
    /// </summary>
    private static DeviceAccessGrant Clone(DeviceAccessGrant grant)=>
        JsonSerializer.Deserialize<DeviceAccessGrant>(JsonSerializer.Serialize(grant))!;
    /// <summary>
    /// SchemaVersion defaults to 1 so a newly created file passes Read's version check.
    /// </summary>
    private sealed class Document{public int SchemaVersion{get;set;}=1;public List<DeviceAccessGrant> Grants{get;set;}=[];}
}
