/*
 * Keeps each project's LAN sharing settings in line with the trusted-device list, and grants
 * project access when a device pairing is committed. Normalize cleans the allowed device ids, and
 * every other method here relies on it. RestrictToExistingAudience turns an open share into an
 * explicit allow-list. CommitPairing loads each affected project, applies that restriction, adds
 * an invited device, saves the project and copies the result into the currently selected project.
 * If any step fails, the projects already saved are restored from snapshots in reverse order
 * before the error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FileToolsLocal.Core;
using Newtonsoft.Json;

namespace FileToolsLocal.Mac
{
    public static class LanSharingAccessPolicy
    {
        public static LanProjectSharingSettings Normalize(LanProjectSharingSettings sharing)
        {
            // A null input becomes a fresh settings object; the same instance is changed and
            // returned.
            sharing ??= new LanProjectSharingSettings();
            // Blank ids and ordinal duplicates are dropped, so ["a", "a", " "] becomes ["a"].
            sharing.AllowedDeviceIds = (sharing.AllowedDeviceIds ?? new())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return sharing;
        }

        public static void RestrictToExistingAudience(LanProjectSharingSettings sharing, SecureLanSettings settings)
        {
            Normalize(sharing);
            // A share that is already an explicit allow-list keeps its current selection.
            if (sharing.RestrictToSelectedDevices) return;
            // An enabled read-only share is limited to trusted RSA devices whose pairing and
            // project access are both finished. Any other share gets an empty list, and the flag
            // set below locks that list in.
            sharing.AllowedDeviceIds = sharing.Enabled && sharing.AllowReadOnlyAccess
                ? settings.TrustedDevices
                    .Where(x => x.KeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256 && !x.PairingCommitPending && !x.ProjectAccessPending)
                    .Select(x => x.DeviceId)
                    .Distinct(StringComparer.Ordinal)
                    .ToList()
                : [];
            sharing.RestrictToSelectedDevices = true;
        }

        public static void RefreshSharing(FenviTiaRegistryService registry, FenviTiaProject selected)
        {
            var path = registry.GetProjectFilePath(selected);
            // The saved project file takes precedence over the in-memory copy whenever that file
            // exists.
            selected.LanSharing = Normalize(System.IO.File.Exists(path)
                ? registry.LoadProject(path).LanSharing
                : selected.LanSharing);
        }

        public static void EnsureServerSettings(SecureLanSettingsStore store)
        {
            store.Update(settings =>
            {
                settings.Enabled = true;
                if (string.IsNullOrWhiteSpace(settings.DeviceName)) settings.DeviceName = Environment.MachineName;
                // A port outside 1024–65535 is replaced with 45831.
                if (settings.Port is < 1024 or > 65535) settings.Port = 45831;
                // A new code is generated and hashed only when no hash is stored yet. The plain
                // code is not kept here, and the old expiry and pending invitation are cleared.
                if (string.IsNullOrWhiteSpace(settings.AccessCodeHash))
                {
                    (settings.AccessCodeSalt, settings.AccessCodeHash) = SecureLanCrypto.HashAccessCode(SecureLanCrypto.GenerateAccessCode());
                    settings.AccessCodeExpiresAtUtc = null;
                    settings.PendingInvitationProjectId = "";
                    settings.PendingInvitationExpiresAtUtc = null;
                }
            });
        }

        public static void CommitPairing(
            FenviTiaRegistryService registry,
            SecureLanSettingsStore store,
            LanPairingRequest request,
            Func<FenviTiaProject>? currentProject = null)
        {
            // Devices that use P256 ECDSA receive no read grants, so their pairing is only
            // audited.
            if (request.KeyAlgorithm == LanKeyAlgorithm.P256EcdsaSha256)
            {
                store.Audit("companion_paired_submission_only", true, request.DeviceId, "", "no project read grants created");
                return;
            }
            var settings = store.Load();
            // The device must still be listed as pending, which shows that the owner has not
            // cancelled the pairing in the meantime.
            if (!settings.Enabled || !settings.TrustedDevices.Any(x => x.DeviceId == request.DeviceId && (x.PairingCommitPending || x.ProjectAccessPending)))
                throw new InvalidOperationException("The owner cancelled pairing before project access was granted.");
            if (request.IsProjectInvitation && (!request.InvitationExpiresAtUtc.HasValue || request.InvitationExpiresAtUtc.Value <= DateTime.UtcNow))
                throw new InvalidOperationException("The project invitation expired before access could be granted.");
            // An invitation narrows the targets to the invited project, which must match exactly
            // one entry; otherwise every listed project is considered.
            var targets = registry.ListProjects()
                .Where(x => !request.IsProjectInvitation || x.ProjectId == request.InvitationProjectId)
                .ToList();
            if (request.IsProjectInvitation && targets.Count != 1)
                throw new InvalidOperationException("The invited project is no longer available.");

            var committed = new List<(FenviTiaProject Project, LanProjectSharingSettings Previous)>();
            try
            {
                foreach (var item in targets)
                {
                    var project = registry.LoadProject(item.ProjectFilePath);
                    project.LanSharing = Normalize(project.LanSharing);
                    var sharing = project.LanSharing;
                    // Without an invitation, only enabled projects that are still open to everyone
                    // are changed.
                    if (!request.IsProjectInvitation && !(sharing.Enabled && !sharing.RestrictToSelectedDevices)) continue;
                    // The JSON round trip makes a deep copy, so later changes to sharing do not
                    // alter the snapshot.
                    var previous = JsonConvert.DeserializeObject<LanProjectSharingSettings>(
                        JsonConvert.SerializeObject(sharing))!;
                    RestrictToExistingAudience(sharing, settings);
                    if (request.IsProjectInvitation && !sharing.AllowedDeviceIds.Contains(request.DeviceId, StringComparer.Ordinal))
                        sharing.AllowedDeviceIds.Add(request.DeviceId);
                    // The project is recorded before SaveProject, so a save that fails is rolled
                    // back too.
                    committed.Add((project, previous));
                    registry.SaveProject(project);
                    store.Audit("project_access_granted", true, request.DeviceId, project.ProjectId,
                        request.IsProjectInvitation ? "desktop project invitation" : "existing audience preserved");
                    var selected = currentProject?.Invoke();
                    if (selected?.ProjectId == project.ProjectId) selected.LanSharing = Normalize(project.LanSharing);
                }
            }
            catch
            {
                // Each rollback has its own try, so one failure does not stop the rest. Failures
                // are audited by exception type name, and the original error is rethrown
                // afterwards.
                foreach (var change in committed.AsEnumerable().Reverse())
                {
                    try
                    {
                        var project = registry.LoadProject(registry.GetProjectFilePath(change.Project));
                        project.LanSharing = change.Previous;
                        registry.SaveProject(project);
                        var selected = currentProject?.Invoke();
                        if (selected?.ProjectId == project.ProjectId) selected.LanSharing = Normalize(project.LanSharing);
                    }
                    catch (Exception rollbackError)
                    {
                        store.Audit("project_grant_rollback_failed", false, request.DeviceId,
                            change.Project.ProjectId, rollbackError.GetType().Name);
                    }
                }
                throw;
            }
        }
    }
}
