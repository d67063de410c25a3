/*
 * Plain data types for cloud connectors: device-code sign-in details, sync counts and errors,
 * preview counts together with the limits that cut a preview short, the options that set those
 * limits, and folder choices with their display text.
 */
namespace FileToolsLocal.Core;

public sealed class CloudConnectorDeviceCode
{
    public string Provider { get; set; } = "";
    public string DeviceCode { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUri { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Defaults to polling every 5 seconds, with expiry 15 minutes after the object is created.
    /// </summary>
    public int IntervalSeconds { get; set; } = 5;
    public DateTime ExpiresAtUtc { get; set; } = DateTime.UtcNow.AddMinutes(15);
}

public sealed class CloudConnectorSyncResult
{
    public string ConnectorId { get; set; } = "";
    public string ConnectorName { get; set; } = "";
    public string Provider { get; set; } = "";
    public string LocalFolder { get; set; } = "";
    public int SeenFiles { get; set; }
    public int DownloadedFiles { get; set; }
    public int SkippedFiles { get; set; }
    public List<string> Errors { get; set; } = new();
}

public sealed class CloudConnectorPreviewResult
{
    public string ConnectorId { get; set; } = "";
    public string ConnectorName { get; set; } = "";
    public string Provider { get; set; } = "";
    public string LocalFolder { get; set; } = "";
    public int RemoteFiles { get; set; }
    public int SupportedFiles { get; set; }
    public int UnsupportedFiles { get; set; }
    public int NewFiles { get; set; }
    public int ChangedFiles { get; set; }
    public int UnchangedFiles { get; set; }
    public long TotalBytes { get; set; }

    /// <summary>
    /// Read together with LimitReason and the Max values copied from the options that were in
    /// force.
    /// </summary>
    public bool IsPartial { get; set; }
    public int PagesRead { get; set; }
    public int FoldersScanned { get; set; }
    public int MaxFiles { get; set; }
    public int MaxFolders { get; set; }
    public int MaxPages { get; set; }
    public int MaxDepth { get; set; }
    public string LimitReason { get; set; } = "";
    public List<string> FolderOptions { get; set; } = new();
    public List<CloudConnectorFolderOption> FolderChoices { get; set; } = new();
    public List<string> SampleFiles { get; set; } = new();
}

public sealed class CloudConnectorPreviewOptions
{
    /// <summary>
    /// Default preview caps are 2000 files, 500 folders, 40 pages and a folder depth of 3.
    /// </summary>
    public int MaxFiles { get; set; } = 2000;
    public int MaxFolders { get; set; } = 500;
    public int MaxPages { get; set; } = 40;
    public int MaxDepth { get; set; } = 3;

    public bool IncludeSubfolders { get; set; } = true;
}

public sealed class CloudConnectorFolderOption
{
    public string Provider { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string FolderId { get; set; } = "";
    public string DriveId { get; set; } = "";

    /// <summary>
    /// Uses Path, or Name when Path is blank, or "Root / default folder" when both are blank, then
    /// appends the folder ID in brackets if there is one. Path "Docs/A" with FolderId "123" gives
    /// "Docs/A  [123]".
    /// </summary>
    public string DisplayText
    {
        get
        {
            var pathText = string.IsNullOrWhiteSpace(Path) ? Name : Path;
            if (string.IsNullOrWhiteSpace(pathText)) pathText = "Root / default folder";
            return string.IsNullOrWhiteSpace(FolderId) ? pathText : pathText + "  [" + FolderId + "]";
        }
    }

    /// <summary>
    /// Returns DisplayText, so code that formats the option with ToString shows the same text.
    /// </summary>
    public override string ToString()
    {
        return DisplayText;
    }
}
