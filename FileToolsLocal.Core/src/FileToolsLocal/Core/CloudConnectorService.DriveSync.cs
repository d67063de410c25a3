/*
 * Connects a project to cloud folders in Google Drive, OneDrive or SharePoint (the last two
 * through Microsoft Graph), signs in with the OAuth device-code flow, and mirrors remote files
 * into a folder inside the project. Sign-in takes two calls: StartDeviceCodeAsync returns the code
 * to show the user, then CompleteDeviceCodeAsync polls until tokens arrive and writes them into
 * the caller's secrets dictionary under connector-specific keys. SyncConnectorAsync and
 * PreviewConnectorAsync both get a token, refreshing it when it is close to expiry, list the
 * remote tree recursively and compare each file's signature with a per-connector JSON manifest.
 * Sync downloads new or changed files and writes a sidecar beside each one; preview only counts
 * files, capped by a listing budget.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Core;

/// <summary>
/// Holds no per-instance state; everything it reads or changes lives on the connector, the project
/// or the secrets dictionary passed to each call, so concurrent calls only interfere when they
/// share those objects.
/// </summary>
public sealed class CloudConnectorService
{
    /// <summary>
    /// Suffixes passed to SecretKey; each connector gets its own full key, such as
    /// CONNECTOR_&lt;id&gt;_ACCESS_TOKEN.
    /// </summary>
    private const string AccessTokenName = "ACCESS_TOKEN";
    private const string RefreshTokenName = "REFRESH_TOKEN";
    /// <summary>
    /// Stored as a round-trip ("o") UTC string by ApplyTokenPayload and parsed back by
    /// GetAccessTokenAsync.
    /// </summary>
    private const string ExpiresAtName = "EXPIRES_AT_UTC";
    /// <summary>
    /// Read only on the Google paths; it is sent with token requests when present and left out
    /// otherwise.
    /// </summary>
    private const string ClientSecretName = "CLIENT_SECRET";
    /// <summary>
    /// Shared by both listers when a folder is found but CanDescend refuses to go deeper.
    /// </summary>
    private const string DepthLimitMessage = "Preview reached the folder depth limit. Increase preview depth to scan deeper folders.";
    /// <summary>
    /// A single client shared by every call, so connections are reused across polling, listing and
    /// downloads.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Dispatches on provider: "Google Drive" (case-insensitive) uses Google's device endpoint, and
    /// any other provider value goes to the Microsoft endpoint.
    /// </summary>
    public async Task<CloudConnectorDeviceCode> StartDeviceCodeAsync(CloudSourceConnector connector, Dictionary<string, string> secrets, CancellationToken cancellationToken = default)
    {
        if (connector is null) throw new ArgumentNullException(nameof(connector));
        // Checked here so no request is sent without a client ID, which both providers require.
        if (string.IsNullOrWhiteSpace(connector.ClientId))
        {
            throw new InvalidOperationException("Client ID is required before sign-in.");
        }

        if (IsGoogle(connector))
        {
            return await StartGoogleDeviceCodeAsync(connector, cancellationToken);
        }

        return await StartMicrosoftDeviceCodeAsync(connector, cancellationToken);
    }

    /// <summary>
    /// Must follow StartDeviceCodeAsync with the object it returned; this blocks while polling
    /// until the user approves, the code expires or the token is cancelled.
    /// </summary>
    public async Task CompleteDeviceCodeAsync(CloudSourceConnector connector, CloudConnectorDeviceCode deviceCode, Dictionary<string, string> secrets, CancellationToken cancellationToken)
    {
        if (connector is null) throw new ArgumentNullException(nameof(connector));
        if (deviceCode is null || string.IsNullOrWhiteSpace(deviceCode.DeviceCode))
        {
            throw new InvalidOperationException("Start sign-in first.");
        }

        var token = IsGoogle(connector)
            ? await PollGoogleDeviceCodeAsync(connector, deviceCode, secrets, cancellationToken)
            : await PollMicrosoftDeviceCodeAsync(connector, deviceCode, cancellationToken);
        // Only reached on success; a denial or expiry throws inside the poll and leaves the stored
        // secrets as they were.
        ApplyTokenPayload(connector, secrets, token);
    }

    /// <summary>
    /// Mirrors the connector's remote files into the project folder and returns counts and per-file
    /// errors. Token and listing failures throw out of this method, while a failing download only
    /// adds an entry to result.Errors and the loop moves on.
    /// </summary>
    public async Task<CloudConnectorSyncResult> SyncConnectorAsync(
        FenviTiaProject project,
        CloudSourceConnector connector,
        Dictionary<string, string> secrets,
        IProgress<FileToolsProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (project is null) throw new ArgumentNullException(nameof(project));
        if (connector is null) throw new ArgumentNullException(nameof(connector));

        // A disabled connector returns an empty result without touching the network or the
        // manifest.
        if (!connector.Enabled)
        {
            return new CloudConnectorSyncResult { ConnectorId = connector.Id, ConnectorName = connector.Name, Provider = connector.Provider };
        }

        var token = await GetAccessTokenAsync(connector, secrets, cancellationToken);
        var localRoot = GetConnectorLocalFolder(project, connector);
        Directory.CreateDirectory(localRoot);
        // Writes the resolved folder back to the connector, so later calls to
        // GetConnectorLocalFolder keep using its last segment.
        connector.LocalFolder = localRoot;

        var result = new CloudConnectorSyncResult
        {
            ConnectorId = connector.Id,
            ConnectorName = connector.Name,
            Provider = connector.Provider,
            LocalFolder = localRoot
        };
        var manifest = LoadManifest(project, connector);
        // No budget is passed here, so a sync lists every page, folder and file with no limits.
        var remoteFiles = IsGoogle(connector)
            ? await ListGoogleFilesAsync(connector, token, cancellationToken)
            : await ListMicrosoftFilesAsync(connector, token, cancellationToken);

        result.SeenFiles = remoteFiles.Count;
        // Case-insensitive so two remote names that differ only in case, such as Report.pdf and
        // report.pdf, count as the same local path.
        var usedLocalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < remoteFiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remote = remoteFiles[i];
            progress?.Report(new FileToolsProgress { Message = $"Syncing {connector.Name}: {remote.RelativePath}", Current = i + 1, Total = remoteFiles.Count });

            // Sanitises each segment of the remote path; a path that reduces to nothing falls back
            // to the cleaned bare file name.
            var localRelative = SafeRelativePath(remote.RelativePath);
            if (string.IsNullOrWhiteSpace(localRelative))
            {
                localRelative = SafeFileName(remote.Name);
            }

            var localPath = Path.Combine(localRoot, localRelative);
            if (!usedLocalPaths.Add(localPath))
            {
                localPath = Path.Combine(Path.GetDirectoryName(localPath) ?? localRoot, Path.GetFileNameWithoutExtension(localPath) + "-" + SafeFileName(remote.Id) + Path.GetExtension(localPath));
                usedLocalPaths.Add(localPath);
            }
            // Even after sanitising, the combined path is resolved to a full path and rejected if
            // it lands outside the connector folder.
            if (!IsInsideFolder(localRoot, localPath))
            {
                result.Errors.Add($"{remote.RelativePath}: Remote path resolves outside the connector folder.");
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath) ?? localRoot);
            var signature = remote.Signature;
            // A file is skipped only when the manifest has its remote ID, the signature matches
            // exactly and the recorded local copy still exists; deleting the local file is enough
            // to force a fresh download.
            if (manifest.Files.TryGetValue(remote.Id, out var known) &&
                string.Equals(known.Signature, signature, StringComparison.Ordinal) &&
                File.Exists(known.LocalPath))
            {
                result.SkippedFiles++;
                continue;
            }

            try
            {
                var bytes = IsGoogle(connector)
                    ? await DownloadGoogleFileAsync(remote, token, cancellationToken)
                    : await DownloadMicrosoftFileAsync(remote, token, cancellationToken);
                // Overwrites any existing local file at this path with the full downloaded
                // content.
                await File.WriteAllBytesAsync(localPath, bytes, cancellationToken);
                await WriteSourceSidecarAsync(connector, remote, localPath, cancellationToken);
                // The manifest entry is replaced only after the file and its sidecar are both
                // written, so a failed write leaves the old entry and the file is tried again next
                // sync.
                manifest.Files[remote.Id] = new CloudConnectorManifestItem
                {
                    RemoteId = remote.Id,
                    Name = remote.Name,
                    RelativePath = remote.RelativePath,
                    LocalPath = localPath,
                    Signature = signature,
                    WebUrl = remote.WebUrl,
                    ModifiedUtc = remote.ModifiedUtc
                };
                result.DownloadedFiles++;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"{remote.RelativePath}: {ex.Message}");
            }
        }

        // Saved once after the loop; if an exception or cancellation leaves the loop early this is
        // not reached, and the manifest on disk keeps its previous entries.
        SaveManifest(project, connector, manifest);
        connector.LastSyncUtc = DateTime.UtcNow;
        connector.LastSyncStatus = result.Errors.Count == 0 ? "Synced" : "Synced with warnings";
        // On errors the message holds up to the first five, one per line, while result.Errors
        // keeps all of them.
        connector.LastSyncMessage = result.Errors.Count == 0 ? $"Synced {result.DownloadedFiles.ToString(CultureInfo.InvariantCulture)} new or changed file(s)." : string.Join(Environment.NewLine, result.Errors.Take(5));
        connector.LastSyncFileCount = result.SeenFiles;
        connector.LastDownloadedCount = result.DownloadedFiles;
        return result;
    }

    /// <summary>
    /// Lists the remote tree and reports what a sync would do (new, changed, unchanged, supported
    /// and unsupported counts) without downloading or saving anything. Listing goes through a
    /// budget built from the options, so the result can be partial, with IsPartial and LimitReason
    /// telling why.
    /// </summary>
    public async Task<CloudConnectorPreviewResult> PreviewConnectorAsync(
        FenviTiaProject project,
        CloudSourceConnector connector,
        Dictionary<string, string> secrets,
        CloudConnectorPreviewOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (project is null) throw new ArgumentNullException(nameof(project));
        if (connector is null) throw new ArgumentNullException(nameof(connector));

        // Unlike sync, a disabled connector is an error here rather than an empty result.
        if (!connector.Enabled)
        {
            throw new InvalidOperationException("Enable this connector before previewing cloud changes.");
        }

        var token = await GetAccessTokenAsync(connector, secrets, cancellationToken);
        var localRoot = GetConnectorLocalFolder(project, connector);
        // Only the connector's LocalFolder property is set; the directory itself is not created by
        // a preview.
        connector.LocalFolder = localRoot;
        var manifest = LoadManifest(project, connector);
        var folderChoices = new List<CloudConnectorFolderOption>();
        // Default options are used when none are given; the budget counts pages, folders and files
        // across the whole recursive listing.
        var budget = new CloudConnectorListBudget(options ?? new CloudConnectorPreviewOptions());
        var remoteFiles = IsGoogle(connector)
            ? await ListGoogleFilesAsync(connector, token, cancellationToken, folderChoices, budget)
            : await ListMicrosoftFilesAsync(connector, token, cancellationToken, folderChoices, budget);
        var result = new CloudConnectorPreviewResult
        {
            ConnectorId = connector.Id,
            ConnectorName = connector.Name,
            Provider = connector.Provider,
            LocalFolder = localRoot,
            RemoteFiles = remoteFiles.Count,
            TotalBytes = remoteFiles.Sum(file => file.Size),
            IsPartial = budget.IsPartial,
            LimitReason = budget.LimitReason,
            PagesRead = budget.PagesRead,
            FoldersScanned = budget.FoldersScanned,
            MaxFiles = budget.Options.MaxFiles,
            MaxFolders = budget.Options.MaxFolders,
            MaxPages = budget.Options.MaxPages,
            MaxDepth = budget.Options.MaxDepth
        };
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var remote in remoteFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsFenviTiaSupportedFile(remote.RelativePath))
            {
                result.SupportedFiles++;
            }
            else
            {
                result.UnsupportedFiles++;
            }

            var signature = remote.Signature;
            // Same test as the sync skip: unknown IDs count as new, a different signature or a
            // missing local copy counts as changed, and the rest as unchanged.
            if (!manifest.Files.TryGetValue(remote.Id, out var known))
            {
                result.NewFiles++;
            }
            else if (!string.Equals(known.Signature, signature, StringComparison.Ordinal) || !File.Exists(known.LocalPath))
            {
                result.ChangedFiles++;
            }
            else
            {
                result.UnchangedFiles++;
            }

            // Keeps only the parent folder of each file, used below when the listing produced no
            // folder entries.
            var folder = NormalizeRemoteFolder(remote.RelativePath);
            if (!string.IsNullOrWhiteSpace(folder)) folders.Add(folder);
        }

        // Folders are deduplicated by ID, or by path when the ID is blank, then sorted by path and
        // capped at 200.
        result.FolderChoices = folderChoices
            .GroupBy(folder => string.IsNullOrWhiteSpace(folder.FolderId) ? folder.Path : folder.FolderId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToList();
        // Prefers folder paths seen during listing (capped at 100); when none were recorded, falls
        // back to the parent folders of the listed files.
        result.FolderOptions = result.FolderChoices.Count > 0
            ? result.FolderChoices.Select(folder => folder.Path).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList()
            : folders.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        // Up to twelve files, newest first; files with no modified time sort as oldest, and ties
        // are broken by relative path.
        result.SampleFiles = remoteFiles
            .OrderByDescending(file => file.ModifiedUtc ?? DateTime.MinValue)
            .ThenBy(file => file.RelativePath)
            .Take(12)
            .Select(file => file.RelativePath)
            .ToList();
        return result;
    }

    /// <summary>
    /// Always resolves to a folder directly under &lt;project&gt;/cloud-sources. A stored
    /// LocalFolder contributes only its last segment, e.g. "D:/x/team-docs/" gives "team-docs".
    /// Otherwise the name is slugged, e.g. "My Drive!" becomes "my-drive"; with no name, provider
    /// "OneDrive" and ID "abcdef123" give "onedrive-abcdef".
    /// </summary>
    public static string GetConnectorLocalFolder(FenviTiaProject project, CloudSourceConnector connector)
    {
        var folderName = string.IsNullOrWhiteSpace(connector.LocalFolder)
            ? SafeSlug(string.IsNullOrWhiteSpace(connector.Name) ? $"{connector.Provider}-{connector.Id[..Math.Min(6, connector.Id.Length)]}" : connector.Name)
            : Path.GetFileName(connector.LocalFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return Path.Combine(project.ProjectFolder, "cloud-sources", folderName);
    }

    /// <summary>
    /// Strips everything but letters and digits from the connector ID and uppercases it, e.g. ID
    /// "ab-12" with ACCESS_TOKEN gives CONNECTOR_AB12_ACCESS_TOKEN.
    /// </summary>
    public static string SecretKey(CloudSourceConnector connector, string name)
    {
        var safeId = Regex.Replace(connector.Id ?? "", "[^A-Za-z0-9]", "").ToUpperInvariant();
        return $"CONNECTOR_{safeId}_{name}";
    }

    /// <summary>
    /// Returns an empty string rather than null when no value is stored.
    /// </summary>
    public static string GetSecret(Dictionary<string, string> secrets, CloudSourceConnector connector, string name)
    {
        return secrets.TryGetValue(SecretKey(connector, name), out var value) ? value : "";
    }

    /// <summary>
    /// A blank or null value removes the key instead of storing it, so the stored value is never
    /// whitespace; other values are trimmed.
    /// </summary>
    public static void SetSecret(Dictionary<string, string> secrets, CloudSourceConnector connector, string name, string? value)
    {
        var key = SecretKey(connector, name);
        if (string.IsNullOrWhiteSpace(value))
        {
            secrets.Remove(key);
        }
        else
        {
            secrets[key] = value.Trim();
        }
    }

    private static async Task<CloudConnectorDeviceCode> StartMicrosoftDeviceCodeAsync(CloudSourceConnector connector, CancellationToken cancellationToken)
    {
        // A blank tenant falls back to "common"; the tenant is URL-escaped into the endpoint path.
        var tenant = string.IsNullOrWhiteSpace(connector.TenantId) ? "common" : connector.TenantId.Trim();
        // SharePoint connectors also ask for Sites.Read.All; offline_access is what makes the
        // token response include a refresh token.
        var scope = string.Equals(connector.Provider, "SharePoint", StringComparison.OrdinalIgnoreCase)
            ? "offline_access Files.Read Sites.Read.All"
            : "offline_access Files.Read";
        var response = await PostFormAsync(
            $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/devicecode",
            new Dictionary<string, string>
            {
                ["client_id"] = connector.ClientId.Trim(),
                ["scope"] = scope
            },
            cancellationToken);
        return new CloudConnectorDeviceCode
        {
            Provider = connector.Provider,
            DeviceCode = response.Value<string>("device_code") ?? "",
            UserCode = response.Value<string>("user_code") ?? "",
            VerificationUri = response.Value<string>("verification_uri") ?? response.Value<string>("verification_url") ?? "",
            Message = response.Value<string>("message") ?? "",
            IntervalSeconds = Math.Max(3, response.Value<int?>("interval") ?? 5),
            ExpiresAtUtc = DateTime.UtcNow.AddSeconds(response.Value<int?>("expires_in") ?? 900)
        };
    }

    /// <summary>
    /// Requests read-only Drive access; blank form values are dropped by PostFormAsync before
    /// sending.
    /// </summary>
    private static async Task<CloudConnectorDeviceCode> StartGoogleDeviceCodeAsync(CloudSourceConnector connector, CancellationToken cancellationToken)
    {
        var response = await PostFormAsync(
            "https://oauth2.googleapis.com/device/code",
            new Dictionary<string, string>
            {
                ["client_id"] = connector.ClientId.Trim(),
                ["scope"] = "https://www.googleapis.com/auth/drive.readonly"
            },
            cancellationToken);
        return new CloudConnectorDeviceCode
        {
            Provider = connector.Provider,
            DeviceCode = response.Value<string>("device_code") ?? "",
            UserCode = response.Value<string>("user_code") ?? "",
            VerificationUri = response.Value<string>("verification_url") ?? response.Value<string>("verification_uri") ?? "",
            Message = $"Go to {response.Value<string>("verification_url")} and enter code {response.Value<string>("user_code")}",
            IntervalSeconds = Math.Max(3, response.Value<int?>("interval") ?? 5),
            ExpiresAtUtc = DateTime.UtcNow.AddSeconds(response.Value<int?>("expires_in") ?? 900)
        };
    }

    /// <summary>
    /// Polls the same tenant-specific token endpoint that the start call used for the device code.
    /// </summary>
    private static async Task<JObject> PollMicrosoftDeviceCodeAsync(CloudSourceConnector connector, CloudConnectorDeviceCode deviceCode, CancellationToken cancellationToken)
    {
        var tenant = string.IsNullOrWhiteSpace(connector.TenantId) ? "common" : connector.TenantId.Trim();
        return await PollDeviceTokenAsync(
            $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/token",
            new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = connector.ClientId.Trim(),
                ["device_code"] = deviceCode.DeviceCode
            },
            deviceCode,
            cancellationToken);
    }

    /// <summary>
    /// The client secret is added only when one is stored for this connector.
    /// </summary>
    private static async Task<JObject> PollGoogleDeviceCodeAsync(CloudSourceConnector connector, CloudConnectorDeviceCode deviceCode, Dictionary<string, string> secrets, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>
        {
            ["client_id"] = connector.ClientId.Trim(),
            ["device_code"] = deviceCode.DeviceCode,
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code"
        };
        var clientSecret = GetSecret(secrets, connector, ClientSecretName);
        if (!string.IsNullOrWhiteSpace(clientSecret))
        {
            values["client_secret"] = clientSecret;
        }

        return await PollDeviceTokenAsync("https://oauth2.googleapis.com/token", values, deviceCode, cancellationToken);
    }

    /// <summary>
    /// Waits one interval before each request, including the first, and stops once the device
    /// code's expiry time passes. "authorization_pending" and "slow_down" both just wait another
    /// interval at the same rate; any other error status throws with the server's description, or
    /// with the bare error code when there is none.
    /// </summary>
    private static async Task<JObject> PollDeviceTokenAsync(string url, Dictionary<string, string> values, CloudConnectorDeviceCode deviceCode, CancellationToken cancellationToken)
    {
        while (DateTime.UtcNow < deviceCode.ExpiresAtUtc)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(deviceCode.IntervalSeconds), cancellationToken);
            // Unlike PostFormAsync, values are sent unfiltered, so every entry must be non-blank.
            using var content = new FormUrlEncodedContent(values);
            using var response = await Http.PostAsync(url, content, cancellationToken);
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            var json = string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
            if (response.IsSuccessStatusCode)
            {
                return json;
            }

            var error = json.Value<string>("error") ?? "";
            if (error == "authorization_pending" || error == "slow_down")
            {
                continue;
            }

            throw new InvalidOperationException(json.Value<string>("error_description") ?? error);
        }

        throw new TimeoutException("Sign-in expired. Start sign-in again.");
    }

    /// <summary>
    /// Reuses the stored token while its stored expiry is more than five minutes away. Otherwise it
    /// refreshes when both a refresh token and a client ID exist, and a failed refresh throws. A
    /// token with no parseable expiry and no refresh token is still returned as it stands, which
    /// lets a pasted access token work.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(CloudSourceConnector connector, Dictionary<string, string> secrets, CancellationToken cancellationToken)
    {
        var token = GetSecret(secrets, connector, AccessTokenName);
        var expiresRaw = GetSecret(secrets, connector, ExpiresAtName);
        if (!string.IsNullOrWhiteSpace(token) &&
            DateTime.TryParse(expiresRaw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expiresAt) &&
            expiresAt > DateTime.UtcNow.AddMinutes(5))
        {
            return token;
        }

        var refreshToken = GetSecret(secrets, connector, RefreshTokenName);
        if (!string.IsNullOrWhiteSpace(refreshToken) && !string.IsNullOrWhiteSpace(connector.ClientId))
        {
            var refreshed = IsGoogle(connector)
                ? await RefreshGoogleTokenAsync(connector, secrets, refreshToken, cancellationToken)
                : await RefreshMicrosoftTokenAsync(connector, refreshToken, cancellationToken);
            // Passes the old refresh token as a fallback so it is kept when the refresh response
            // does not return a new one.
            ApplyTokenPayload(connector, secrets, refreshed, refreshToken);
            token = GetSecret(secrets, connector, AccessTokenName);
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException($"Sign in or paste an access token before syncing {connector.Name}.");
        }

        return token;
    }

    /// <summary>
    /// Uses the same tenant and scope rules as the device-code start, so the refreshed token keeps
    /// the same permissions.
    /// </summary>
    private static async Task<JObject> RefreshMicrosoftTokenAsync(CloudSourceConnector connector, string refreshToken, CancellationToken cancellationToken)
    {
        var tenant = string.IsNullOrWhiteSpace(connector.TenantId) ? "common" : connector.TenantId.Trim();
        var scope = string.Equals(connector.Provider, "SharePoint", StringComparison.OrdinalIgnoreCase)
            ? "offline_access Files.Read Sites.Read.All"
            : "offline_access Files.Read";
        return await PostFormAsync(
            $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/token",
            new Dictionary<string, string>
            {
                ["client_id"] = connector.ClientId.Trim(),
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["scope"] = scope
            },
            cancellationToken);
    }

    private static async Task<JObject> RefreshGoogleTokenAsync(CloudSourceConnector connector, Dictionary<string, string> secrets, string refreshToken, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>
        {
            ["client_id"] = connector.ClientId.Trim(),
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken
        };
        var clientSecret = GetSecret(secrets, connector, ClientSecretName);
        if (!string.IsNullOrWhiteSpace(clientSecret))
        {
            values["client_secret"] = clientSecret;
        }

        return await PostFormAsync("https://oauth2.googleapis.com/token", values, cancellationToken);
    }

    /// <summary>
    /// Overwrites all three token secrets. A response without access_token removes the stored
    /// access token, and a missing expires_in is taken as 3600 seconds from now.
    /// </summary>
    private static void ApplyTokenPayload(CloudSourceConnector connector, Dictionary<string, string> secrets, JObject token, string? fallbackRefreshToken = null)
    {
        SetSecret(secrets, connector, AccessTokenName, token.Value<string>("access_token"));
        SetSecret(secrets, connector, RefreshTokenName, token.Value<string>("refresh_token") ?? fallbackRefreshToken);
        var seconds = token.Value<int?>("expires_in") ?? 3600;
        SetSecret(secrets, connector, ExpiresAtName, DateTime.UtcNow.AddSeconds(seconds).ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// For SharePoint the site is resolved even when a drive ID is set, so SiteId or SiteHost is
    /// still required; the drive ID is looked up only when the connector has none.
    /// </summary>
    private static async Task<List<ConnectorRemoteItem>> ListMicrosoftFilesAsync(CloudSourceConnector connector, string token, CancellationToken cancellationToken, List<CloudConnectorFolderOption>? folderChoices = null, CloudConnectorListBudget? budget = null)
    {
        var driveId = connector.DriveId.Trim();
        if (string.Equals(connector.Provider, "SharePoint", StringComparison.OrdinalIgnoreCase))
        {
            var siteId = await ResolveSharePointSiteIdAsync(connector, token, cancellationToken);
            if (string.IsNullOrWhiteSpace(driveId))
            {
                driveId = await ResolveSharePointDriveIdAsync(siteId, token, cancellationToken);
            }
        }

        var results = new List<ConnectorRemoteItem>();
        // Starts at depth 0 with an empty relative root, so child paths are relative to the chosen
        // folder.
        await ListMicrosoftChildrenAsync(BuildMicrosoftChildrenUrl(connector, driveId), token, "", connector.IncludeSubfolders, results, cancellationToken, connector.Provider, folderChoices, budget, 0);
        return results;
    }

    /// <summary>
    /// A configured site ID wins; otherwise the site is looked up by host and optional
    /// server-relative path.
    /// </summary>
    private static async Task<string> ResolveSharePointSiteIdAsync(CloudSourceConnector connector, string token, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(connector.SiteId))
        {
            return connector.SiteId.Trim();
        }

        if (string.IsNullOrWhiteSpace(connector.SiteHost))
        {
            throw new InvalidOperationException("SharePoint site host is required.");
        }

        // Graph addresses a site by path as host:/path, so a path "/sites/team" becomes
        // ":/sites/team" after encoding.
        var sitePath = string.IsNullOrWhiteSpace(connector.SitePath) ? "" : ":" + EncodeGraphPath(connector.SitePath);
        var json = await GetJsonAsync($"https://graph.microsoft.com/v1.0/sites/{Uri.EscapeDataString(connector.SiteHost.Trim())}{sitePath}?$select=id,webUrl", token, cancellationToken);
        return json.Value<string>("id") ?? throw new InvalidOperationException("SharePoint site was not found.");
    }

    private static async Task<string> ResolveSharePointDriveIdAsync(string siteId, string token, CancellationToken cancellationToken)
    {
        var json = await GetJsonAsync($"https://graph.microsoft.com/v1.0/sites/{Uri.EscapeDataString(siteId)}/drive?$select=id", token, cancellationToken);
        return json.Value<string>("id") ?? throw new InvalidOperationException("SharePoint document library drive was not found.");
    }

    /// <summary>
    /// Picks the drive (the signed-in user's drive when no drive ID is set), then the start folder:
    /// FolderId wins over FolderPath, and with neither the drive root is listed. Every URL asks for
    /// pages of 200 items.
    /// </summary>
    private static string BuildMicrosoftChildrenUrl(CloudSourceConnector connector, string driveId)
    {
        var prefix = string.IsNullOrWhiteSpace(driveId)
            ? "https://graph.microsoft.com/v1.0/me/drive"
            : $"https://graph.microsoft.com/v1.0/drives/{Uri.EscapeDataString(driveId)}";
        if (!string.IsNullOrWhiteSpace(connector.FolderId))
        {
            return $"{prefix}/items/{Uri.EscapeDataString(connector.FolderId.Trim())}/children?$top=200";
        }

        if (!string.IsNullOrWhiteSpace(connector.FolderPath))
        {
            return $"{prefix}/root:{EncodeGraphPath(connector.FolderPath)}:/children?$top=200";
        }

        return $"{prefix}/root/children?$top=200";
    }

    private static async Task ListMicrosoftChildrenAsync(
        string url,
        string token,
        string relativeRoot,
        bool recurse,
        List<ConnectorRemoteItem> results,
        CancellationToken cancellationToken,
        string provider,
        List<CloudConnectorFolderOption>? folderChoices,
        CloudConnectorListBudget? budget,
        int depth)
    {
        var next = url;
        while (!string.IsNullOrWhiteSpace(next))
        {
            // A refused page stops this folder's listing; the budget has already marked itself
            // stopped, so parent levels stop too.
            if (budget?.TryReadPage() == false)
            {
                break;
            }

            var json = await GetJsonAsync(next, token, cancellationToken);
            foreach (var item in json["value"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (budget?.ShouldStop ?? false)
                {
                    break;
                }

                var name = item.Value<string>("name") ?? "remote-file";
                var remotePath = CombineRemotePath(relativeRoot, name);
                if (item["folder"] is not null)
                {
                    // Over the folder limit the folder is skipped, neither recorded nor entered,
                    // but its siblings and files are still listed.
                    if (budget?.TryAddFolder(remotePath) == false)
                    {
                        continue;
                    }

                    var driveId = item["parentReference"]?["driveId"]?.Value<string>() ?? "";
                    var folderId = item.Value<string>("id") ?? "";
                    folderChoices?.Add(new CloudConnectorFolderOption
                    {
                        Provider = provider,
                        Name = name,
                        Path = remotePath,
                        FolderId = folderId,
                        DriveId = driveId
                    });
                    // Without a budget every folder is entered when recursing; with one, depth is
                    // checked, e.g. MaxDepth 2 enters folders at depths 0 and 1 and marks the
                    // listing partial at depth 2.
                    if (recurse && (budget?.CanDescend(depth) ?? true))
                    {
                        // Builds the child listing from the item's own @odata.id and falls back to
                        // a drives/items URL built from the parent drive ID and item ID when that
                        // does not start with http.
                        var childUrl = (item.Value<string>("@odata.id") ?? "").TrimEnd('/') + "/children?$top=200";
                        if (string.IsNullOrWhiteSpace(childUrl) || !childUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            childUrl = $"https://graph.microsoft.com/v1.0/drives/{Uri.EscapeDataString(driveId)}/items/{Uri.EscapeDataString(folderId)}/children?$top=200";
                        }

                        await ListMicrosoftChildrenAsync(childUrl, token, remotePath, true, results, cancellationToken, provider, folderChoices, budget, depth + 1);
                    }
                    else if (recurse)
                    {
                        budget?.MarkPartial(DepthLimitMessage);
                    }

                    continue;
                }

                // Hitting the file limit stops the whole listing, not just this folder.
                if (budget?.TryAddFile(remotePath) == false)
                {
                    break;
                }

                results.Add(new ConnectorRemoteItem
                {
                    Id = item.Value<string>("id") ?? remotePath,
                    Name = name,
                    RelativePath = remotePath,
                    Size = item.Value<long?>("size") ?? 0,
                    ModifiedUtc = item.Value<DateTime?>("lastModifiedDateTime")?.ToUniversalTime(),
                    ETag = item.Value<string>("eTag") ?? item.Value<string>("cTag") ?? "",
                    DownloadUrl = item.Value<string>("@microsoft.graph.downloadUrl") ?? "",
                    WebUrl = item.Value<string>("webUrl") ?? "",
                    Provider = "OneDrive"
                });
            }

            // Checked after the page as well, so a stop triggered inside the item loop also ends
            // paging.
            if (budget?.ShouldStop ?? false)
            {
                break;
            }

            next = json.Value<string>("@odata.nextLink") ?? "";
        }
    }

    /// <summary>
    /// An empty token to the GET helper means no Authorization header is sent.
    /// </summary>
    private static async Task<byte[]> DownloadMicrosoftFileAsync(ConnectorRemoteItem item, string token, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(item.DownloadUrl))
        {
            return await GetBytesWithRetryAsync(item.DownloadUrl, "", cancellationToken);
        }

        return await GetBytesWithRetryAsync(item.ContentUrl, token, cancellationToken);
    }

    private static async Task<List<ConnectorRemoteItem>> ListGoogleFilesAsync(CloudSourceConnector connector, string token, CancellationToken cancellationToken, List<CloudConnectorFolderOption>? folderChoices = null, CloudConnectorListBudget? budget = null)
    {
        // "root" is Drive's alias for the top of My Drive and is used when no folder ID is
        // configured.
        var folderId = string.IsNullOrWhiteSpace(connector.FolderId) ? "root" : connector.FolderId.Trim();
        var results = new List<ConnectorRemoteItem>();
        await ListGoogleFolderAsync(folderId, "", connector.IncludeSubfolders, token, results, cancellationToken, folderChoices, budget, 0);
        return results;
    }

    /// <summary>
    /// Same depth-first, budgeted walk as the Microsoft lister, paged through nextPageToken in
    /// pages of up to 1000 and restricted to items that are not trashed.
    /// </summary>
    private static async Task ListGoogleFolderAsync(string folderId, string relativeRoot, bool recurse, string token, List<ConnectorRemoteItem> results, CancellationToken cancellationToken, List<CloudConnectorFolderOption>? folderChoices, CloudConnectorListBudget? budget, int depth)
    {
        string? pageToken = null;
        do
        {
            if (budget?.TryReadPage() == false)
            {
                break;
            }

            // Single quotes in the ID are backslash-escaped so they cannot end the quoted value in
            // the Drive query.
            var query = $"'{folderId.Replace("'", "\\'", StringComparison.Ordinal)}' in parents and trashed = false";
            var url = "https://www.googleapis.com/drive/v3/files?q=" +
                      Uri.EscapeDataString(query) +
                      "&pageSize=1000" +
                      "&supportsAllDrives=true" +
                      "&includeItemsFromAllDrives=true" +
                      "&fields=" + Uri.EscapeDataString("nextPageToken,files(id,name,mimeType,size,modifiedTime,md5Checksum,webViewLink)");
            if (!string.IsNullOrWhiteSpace(pageToken))
            {
                url += "&pageToken=" + Uri.EscapeDataString(pageToken);
            }

            var json = await GetJsonAsync(url, token, cancellationToken);
            foreach (var item in json["files"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (budget?.ShouldStop ?? false)
                {
                    break;
                }

                var name = item.Value<string>("name") ?? "google-file";
                var mimeType = item.Value<string>("mimeType") ?? "";
                var remotePath = CombineRemotePath(relativeRoot, name);
                if (mimeType == "application/vnd.google-apps.folder")
                {
                    if (budget?.TryAddFolder(remotePath) == false)
                    {
                        continue;
                    }

                    var childId = item.Value<string>("id") ?? "";
                    folderChoices?.Add(new CloudConnectorFolderOption
                    {
                        Provider = "Google Drive",
                        Name = name,
                        Path = remotePath,
                        FolderId = childId
                    });
                    if (recurse && (budget?.CanDescend(depth) ?? true))
                    {
                        await ListGoogleFolderAsync(childId, remotePath, true, token, results, cancellationToken, folderChoices, budget, depth + 1);
                    }
                    else if (recurse)
                    {
                        budget?.MarkPartial(DepthLimitMessage);
                    }

                    continue;
                }

                var export = GetGoogleExport(mimeType);
                // Drive-native files are exported, so a matching extension is appended only when
                // the name has none, e.g. a spreadsheet named "Budget" becomes "Budget.xlsx",
                // while "Budget.xlsx" stays as it is.
                if (export.ExtensionHintPath.Length > 0 && Path.GetExtension(remotePath).Length == 0)
                {
                    remotePath += export.ExtensionHintPath;
                }

                if (budget?.TryAddFile(remotePath) == false)
                {
                    break;
                }

                results.Add(new ConnectorRemoteItem
                {
                    Id = item.Value<string>("id") ?? remotePath,
                    Name = name,
                    RelativePath = remotePath,
                    Size = long.TryParse(item.Value<string>("size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) ? size : 0,
                    ModifiedUtc = item.Value<DateTime?>("modifiedTime")?.ToUniversalTime(),
                    ETag = item.Value<string>("md5Checksum") ?? item.Value<string>("modifiedTime") ?? "",
                    WebUrl = item.Value<string>("webViewLink") ?? "",
                    MimeType = mimeType,
                    ExportMimeType = export.ExportMimeType,
                    Provider = "Google Drive"
                });
            }

            if (budget?.ShouldStop ?? false)
            {
                break;
            }

            pageToken = json.Value<string>("nextPageToken");
        } while (!string.IsNullOrWhiteSpace(pageToken));
    }

    /// <summary>
    /// Native documents go through the export endpoint in the chosen format; all other files are
    /// downloaded as stored via alt=media.
    /// </summary>
    private static async Task<byte[]> DownloadGoogleFileAsync(ConnectorRemoteItem item, string token, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(item.ExportMimeType))
        {
            return await GetBytesWithRetryAsync($"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(item.Id)}/export?mimeType={Uri.EscapeDataString(item.ExportMimeType)}", token, cancellationToken);
        }

        return await GetBytesWithRetryAsync($"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(item.Id)}?alt=media&supportsAllDrives=true", token, cancellationToken);
    }

    /// <summary>
    /// Maps Drive-native types to an export format and extension; any other type returns two empty
    /// strings, meaning a direct download with the name unchanged.
    /// </summary>
    private static (string ExportMimeType, string ExtensionHintPath) GetGoogleExport(string mimeType)
    {
        return mimeType switch
        {
            "application/vnd.google-apps.document" => ("application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".docx"),
            "application/vnd.google-apps.spreadsheet" => ("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx"),
            "application/vnd.google-apps.presentation" => ("application/pdf", ".pdf"),
            "application/vnd.google-apps.drawing" => ("image/png", ".png"),
            _ => ("", "")
        };
    }

    /// <summary>
    /// Uses the retrying GET; a non-success status throws with the status and raw body, and an
    /// empty body yields an empty object.
    /// </summary>
    private static async Task<JObject> GetJsonAsync(string url, string token, CancellationToken cancellationToken)
    {
        using var response = await SendGetWithRetryAsync(url, token, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"{response.StatusCode}: {raw}");
        }

        return string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
    }

    /// <summary>
    /// Buffers the whole body in memory; a non-success status left after retries throws.
    /// </summary>
    private static async Task<byte[]> GetBytesWithRetryAsync(string url, string token, CancellationToken cancellationToken)
    {
        using var response = await SendGetWithRetryAsync(url, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Makes up to five attempts. Only statuses listed in ShouldRetry are retried, and the fifth
    /// response is returned whatever its status, so callers must check it. Each retried response is
    /// disposed before the wait.
    /// </summary>
    private static async Task<HttpResponseMessage> SendGetWithRetryAsync(string url, string token, CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await Http.SendAsync(request, cancellationToken);
            // The response is returned undisposed, so the caller owns it.
            if (!ShouldRetry(response) || attempt == 5)
            {
                return response;
            }

            var delay = GetRetryDelay(response, attempt);
            response.Dispose();
            await Task.Delay(delay, cancellationToken);
        }

        throw new InvalidOperationException("HTTP retry loop ended unexpectedly.");
    }

    /// <summary>
    /// Retries on 408 and 429 and on server errors 500, 502, 503 and 504; other statuses, such as
    /// 401 or 404, are returned at once.
    /// </summary>
    private static bool ShouldRetry(HttpResponseMessage response)
    {
        var statusCode = (int)response.StatusCode;
        return statusCode == 429 || statusCode == 408 || statusCode == 500 || statusCode == 502 || statusCode == 503 || statusCode == 504;
    }

    /// <summary>
    /// Follows Retry-After when present, as a delta or a future date, capped at 30 seconds.
    /// Otherwise it backs off exponentially: attempts 1 to 4 wait 2, 4, 8 and 16 seconds.
    /// </summary>
    private static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        if (response.Headers.RetryAfter?.Delta is TimeSpan delta && delta > TimeSpan.Zero)
        {
            return delta <= TimeSpan.FromSeconds(30) ? delta : TimeSpan.FromSeconds(30);
        }

        if (response.Headers.RetryAfter?.Date is DateTimeOffset date)
        {
            var remaining = date - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                return remaining <= TimeSpan.FromSeconds(30) ? remaining : TimeSpan.FromSeconds(30);
            }
        }

        return TimeSpan.FromSeconds(Math.Min(30, (int)Math.Pow(2, Math.Min(attempt, 5))));
    }

    /// <summary>
    /// Blank form values are dropped before sending, which is how an unset client secret or tenant
    /// field stays out of the request.
    /// </summary>
    private static async Task<JObject> PostFormAsync(string url, Dictionary<string, string> values, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(values.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)));
        using var response = await Http.PostAsync(url, content, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var json = string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
        if (!response.IsSuccessStatusCode)
        {
            // The error message prefers error_description, then the error code, then the raw body.
            throw new InvalidOperationException(json.Value<string>("error_description") ?? json.Value<string>("error") ?? raw);
        }

        return json;
    }

    private static async Task WriteSourceSidecarAsync(CloudSourceConnector connector, ConnectorRemoteItem item, string localPath, CancellationToken cancellationToken)
    {
        var sidecar = new JObject
        {
            ["connector_id"] = connector.Id,
            ["connector_name"] = connector.Name,
            ["provider"] = connector.Provider,
            ["remote_id"] = item.Id,
            ["remote_name"] = item.Name,
            ["remote_relative_path"] = item.RelativePath,
            ["web_url"] = item.WebUrl,
            ["source_link"] = item.WebUrl,
            ["mime_type"] = item.MimeType,
            ["etag"] = item.ETag,
            ["modified_utc"] = item.ModifiedUtc?.ToString("o", CultureInfo.InvariantCulture) ?? "",
            ["synced_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
        };
        // Written as UTF-8 without a byte-order mark, as the manifest is.
        await File.WriteAllTextAsync(localPath + ".cloudsource.json", sidecar.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// A missing file, a parse failure or a null result all give an empty manifest, so every remote
    /// file then counts as new and is downloaded again.
    /// </summary>
    private static CloudConnectorManifest LoadManifest(FenviTiaProject project, CloudSourceConnector connector)
    {
        var path = GetManifestPath(project, connector);
        if (!File.Exists(path)) return new CloudConnectorManifest();
        try
        {
            return JsonConvert.DeserializeObject<CloudConnectorManifest>(File.ReadAllText(path, Encoding.UTF8)) ?? new CloudConnectorManifest();
        }
        catch
        {
            return new CloudConnectorManifest();
        }
    }

    /// <summary>
    /// Creates the manifest folder first, then overwrites the whole file with the indented JSON.
    /// </summary>
    private static void SaveManifest(FenviTiaProject project, CloudSourceConnector connector, CloudConnectorManifest manifest)
    {
        var path = GetManifestPath(project, connector);
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? project.ProjectFolder);
        File.WriteAllText(path, JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
    }

    /// <summary>
    /// One manifest per connector ID, kept under the project folder in .lorranor/cloud-connectors,
    /// apart from the downloaded files.
    /// </summary>
    private static string GetManifestPath(FenviTiaProject project, CloudSourceConnector connector)
    {
        return Path.Combine(project.ProjectFolder, ".lorranor", "cloud-connectors", $"{connector.Id}.json");
    }

    private static bool IsGoogle(CloudSourceConnector connector) => string.Equals(connector.Provider, "Google Drive", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides only by lowercased extension; a name with no extension is unsupported.
    /// </summary>
    private static bool IsFenviTiaSupportedFile(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".pdf" or ".docx" or ".txt" or ".md" or ".markdown" or ".csv" or ".xlsx" or
            ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".tif" or ".tiff" or ".gif" or ".svg" or ".heic"
            or ".mp4" or ".mov" or ".mkv" or ".avi" or ".wmv" or ".webm" or ".m4v" or ".mpeg" or ".mpg" or ".3gp"
            or ".mp3" or ".wav" or ".m4a" or ".aac" or ".flac" or ".ogg" or ".wma";
    }

    /// <summary>
    /// Returns the parent folder of a remote path with forward slashes, e.g. "a\b\c.txt" gives
    /// "a/b", and "c.txt" or "/c.txt" give an empty string.
    /// </summary>
    private static string NormalizeRemoteFolder(string relativePath)
    {
        var clean = (relativePath ?? "").Replace('\\', '/').Trim('/');
        var slash = clean.LastIndexOf('/');
        return slash <= 0 ? "" : clean[..slash];
    }

    /// <summary>
    /// Splits on either slash, drops empty parts and escapes each one, e.g. " /Shared Docs/a b/ "
    /// becomes "/Shared%20Docs/a%20b"; a blank path becomes an empty string.
    /// </summary>
    private static string EncodeGraphPath(string path)
    {
        var clean = (path ?? "").Trim().Trim('/');
        if (string.IsNullOrWhiteSpace(clean)) return "";
        return "/" + string.Join("/", clean.Split(['/', '\\']).Where(part => part.Length > 0).Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Joins with a forward slash whatever separator the root ends with; an empty root returns the
    /// name unchanged.
    /// </summary>
    private static string CombineRemotePath(string root, string name)
    {
        return string.IsNullOrWhiteSpace(root) ? name : root.TrimEnd('/', '\\') + "/" + name;
    }

    /// <summary>
    /// Each segment is cleaned by SafeFileName, so ".." becomes "__" and cannot step upward; empty
    /// segments from doubled slashes are dropped.
    /// </summary>
    private static string SafeRelativePath(string relativePath)
    {
        return Path.Combine((relativePath ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Select(SafeFileName).Where(part => part.Length > 0).ToArray());
    }

    private static string SafeFileName(string value)
    {
        // Replaces characters Windows forbids in file names, plus control characters, with
        // underscores, e.g. "a:b?" becomes "a_b_".
        var clean = Regex.Replace(value ?? "", "[<>:\"/\\\\|?*\\x00-\\x1F]", "_").Trim();
        // A name made only of dots, such as "." or "..", becomes underscores so it cannot stand
        // for the current or parent folder.
        if (clean.Length > 0 && clean.Trim('.').Length == 0)
        {
            clean = clean.Replace('.', '_');
        }

        return string.IsNullOrWhiteSpace(clean) ? "remote-file" : clean;
    }

    /// <summary>
    /// Compares full paths: the root itself (".") counts as inside, while a path on another drive
    /// (rooted) or one starting with ".." counts as outside.
    /// </summary>
    private static bool IsInsideFolder(string root, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !Path.IsPathRooted(relative) &&
               relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercases, turns each run of characters other than a-z and 0-9 into one hyphen and trims
    /// the ends, e.g. " Team  Docs! " becomes "team-docs"; nothing left gives "cloud-source".
    /// </summary>
    private static string SafeSlug(string value)
    {
        var clean = Regex.Replace((value ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(clean) ? "cloud-source" : clean;
    }

    /// <summary>
    /// Shared limit counter for one preview listing, passed down through every recursive call. A
    /// page or file limit sets ShouldStop and ends the whole walk, while a folder or depth limit
    /// only marks the result partial and skips that folder.
    /// </summary>
    private sealed class CloudConnectorListBudget
    {
        public CloudConnectorListBudget(CloudConnectorPreviewOptions options)
        {
            Options = options;
        }

        public CloudConnectorPreviewOptions Options { get; }
        public string LimitReason { get; private set; } = "";
        public int FilesSeen { get; private set; }
        public int FoldersScanned { get; private set; }
        public int PagesRead { get; private set; }
        public bool IsPartial { get; private set; }
        public bool ShouldStop { get; private set; }

        /// <summary>
        /// A MaxPages of zero or less means no page limit; otherwise the page beyond the limit is
        /// refused and stops the walk.
        /// </summary>
        public bool TryReadPage()
        {
            if (Options.MaxPages > 0 && PagesRead >= Options.MaxPages)
            {
                MarkStop("Preview reached the page limit. Increase preview size for a deeper scan.");
                return false;
            }

            PagesRead++;
            return true;
        }

        /// <summary>
        /// With MaxFiles 100 the hundredth file is accepted and the hundred-and-first is refused,
        /// which stops the walk.
        /// </summary>
        public bool TryAddFile(string relativePath)
        {
            if (Options.MaxFiles > 0 && FilesSeen >= Options.MaxFiles)
            {
                MarkStop("Preview reached the file limit. Increase preview size to inspect more files.");
                return false;
            }

            FilesSeen++;
            return true;
        }

        /// <summary>
        /// Refusing a folder marks the result partial but does not stop the walk, so later files in
        /// the current folder are still counted.
        /// </summary>
        public bool TryAddFolder(string relativePath)
        {
            if (Options.MaxFolders > 0 && FoldersScanned >= Options.MaxFolders)
            {
                MarkPartial("Preview reached the folder limit. Increase preview size or select a narrower folder.");
                return false;
            }

            FoldersScanned++;
            return true;
        }

        /// <summary>
        /// Depth 0 is the chosen start folder. A negative MaxDepth means unlimited, and turning
        /// IncludeSubfolders off in the options blocks every descent.
        /// </summary>
        public bool CanDescend(int currentDepth)
        {
            if (!Options.IncludeSubfolders) return false;
            if (Options.MaxDepth < 0) return true;
            return currentDepth < Options.MaxDepth;
        }

        /// <summary>
        /// Keeps the first reason given, so later limits do not overwrite the message shown to the
        /// user.
        /// </summary>
        public void MarkPartial(string reason)
        {
            if (string.IsNullOrWhiteSpace(LimitReason))
            {
                LimitReason = reason;
            }

            IsPartial = true;
        }

        private void MarkStop(string reason)
        {
            MarkPartial(reason);
            ShouldStop = true;
        }
    }

    /// <summary>
    /// One remote file as seen by a lister, holding the fields the comparison, download and sidecar
    /// steps need.
    /// </summary>
    private sealed class ConnectorRemoteItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Provider { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public long Size { get; set; }
        public DateTime? ModifiedUtc { get; set; }
        public string ETag { get; set; } = "";
        /// <summary>
        /// The change key stored in the manifest, as "etag|size|modified"; e.g. eTag "abc", 1024
        /// bytes and no modified time give "abc|1024|". Any change in one part makes the file count
        /// as changed.
        /// </summary>
        public string Signature => $"{ETag}|{Size.ToString(CultureInfo.InvariantCulture)}|{ModifiedUtc?.ToString("o", CultureInfo.InvariantCulture)}";
        public string DownloadUrl { get; set; } = "";
        public string ContentUrl { get; set; } = "";
        public string WebUrl { get; set; } = "";
        public string MimeType { get; set; } = "";
        public string ExportMimeType { get; set; } = "";
    }

    /// <summary>
    /// Persisted per connector as JSON and keyed by remote ID, so renaming or moving a remote file
    /// keeps its entry.
    /// </summary>
    private sealed class CloudConnectorManifest
    {
        public Dictionary<string, CloudConnectorManifestItem> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records where a remote file was last written locally and the signature it had then, which is
    /// what the skip and change tests compare.
    /// </summary>
    private sealed class CloudConnectorManifestItem
    {
        public string RemoteId { get; set; } = "";
        public string Name { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string LocalPath { get; set; } = "";
        public string Signature { get; set; } = "";
        public string WebUrl { get; set; } = "";
        public DateTime? ModifiedUtc { get; set; }
    }
}
