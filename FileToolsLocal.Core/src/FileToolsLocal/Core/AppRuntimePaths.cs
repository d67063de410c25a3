/*
 * Finds bundled support folders at run time. GetSupportDirectory tries the sibling Resources
 * folder when it exists, then the base directory, then the base directory and its ancestors, and
 * returns the first root that contains the named folder. Otherwise it returns a path under
 * ResourceRoot that may not exist.
 */
namespace FileToolsLocal.Core;

public static class AppRuntimePaths
{
    public static string BaseDirectory => Path.GetFullPath(AppContext.BaseDirectory);

    public static string ResourceRoot
    {
        get
        {
            var appResources = Path.GetFullPath(Path.Combine(BaseDirectory, "..", "Resources"));
            return Directory.Exists(appResources) ? appResources : BaseDirectory;
        }
    }

    public static string GetSupportDirectory(string name)
    {
        foreach (var root in CandidateRoots())
        {
            var candidate = Path.Combine(root, name);
            if (Directory.Exists(candidate))
                return candidate;
        }

        return Path.Combine(ResourceRoot, name);
    }

    public static string GetSupportFile(string directoryName, string fileName)
        => Path.Combine(GetSupportDirectory(directoryName), fileName);

    private static IEnumerable<string> CandidateRoots()
    {
        yield return ResourceRoot;
        yield return BaseDirectory;

        var current = new DirectoryInfo(BaseDirectory);
        // i runs from 0 to 7, so the base directory and up to seven ancestors are tried. For
        // example, /a/b/c yields /a/b/c, /a/b, /a and /.
        for (var i = 0; i < 8 && current is not null; i++)
        {
            yield return current.FullName;
            current = current.Parent;
        }
    }
}
