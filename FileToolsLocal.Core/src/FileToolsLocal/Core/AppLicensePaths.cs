/*
 * Builds the paths of the licence, cache, cache signature and deactivation marker files inside a
 * licensing subfolder of the app data folder. EnsureAll creates that folder before any of these
 * files is written.
 */
namespace FileToolsLocal.Core;

public static class AppLicensePaths
{
    public static string BaseFolder => Path.Combine(
        FenviTiaRegistryService.GetAppDataFolder(),
        "licensing");

    public static string LicensePath => Path.Combine(BaseFolder, "license.dat");
    public static string CachePath => Path.Combine(BaseFolder, "license-cache.bin");
    public static string CacheSignaturePath => Path.Combine(BaseFolder, "license-cache.bin.sig");
    public static string DeactivatedPath => Path.Combine(BaseFolder, "deactivated");

    public static void EnsureAll()
        => Directory.CreateDirectory(BaseFolder);
}
