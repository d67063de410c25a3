/*
 * Display labels for three cloud sources, compiled into callers as constant strings.
 */
namespace FileToolsLocal.Core;

public static class CloudSourceProviders
{
    public const string OneDrive = "OneDrive";
    public const string SharePoint = "SharePoint";
    public const string GoogleDrive = "Google Drive";
}
