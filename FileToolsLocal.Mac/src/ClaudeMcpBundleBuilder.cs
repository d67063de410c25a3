/*
 * Packages a Node-based MCP server and its node_modules into a desktop-extension zip archive,
 * driven from the command line or called directly. RunCommandAsync reads the switches and calls
 * BuildAsync. BuildAsync checks the inputs, writes the server script, package manifest, optional
 * icon, filtered dependencies and a generated manifest.json into a hidden temporary file, then
 * validates it. Only a validated archive is moved onto the output path, and the temporary file is
 * removed in every outcome. BuildManifest and ValidateBuiltArchive must agree on the manifest
 * version, entry point, server arguments and default project folder, so a change to one needs the
 * same change to the other.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class ClaudeMcpBundleBuilder
{
    public const string CommandSwitch = "--build-claude-mcpb";

    /// <summary>
    /// Only the first argument is checked for the switch, ignoring case; the switch anywhere else
    /// does not count.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Count > 0 && string.Equals(args[0], CommandSwitch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a process exit code: 0 after printing the built archive's path to standard output,
    /// or 1 after writing the full exception text to standard error for any failure, including
    /// missing arguments.
    /// </summary>
    public static async Task<int> RunCommandAsync(IReadOnlyList<string> args)
    {
        try
        {
            var projectRoot = RequiredArgument(args, "--root");
            var outputPath = RequiredArgument(args, "--output");
            var projectName = OptionalArgument(args, "--project-name", "Central Brain Project");
            var serverName = OptionalArgument(args, "--server-name", "lorranor-central-brain");
            // The MCP source folder is the directory holding the bundled server script; if
            // GetDirectoryName yields null, the application base directory is used.
            var sourceMcpFolder = Path.GetDirectoryName(AppRuntimePaths.GetSupportFile("mcp", "central-brain-mcp-server.js")) ?? AppRuntimePaths.BaseDirectory;
            var iconPath = AppRuntimePaths.GetSupportFile("assets", "NewLogo2.png");
            var output = await BuildAsync(sourceMcpFolder, iconPath, projectName, serverName, projectRoot, outputPath, CancellationToken.None);
            await Console.Out.WriteLineAsync(output);
            return 0;
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync(exception.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Returns the full path of the written archive. It throws FileNotFoundException or
    /// DirectoryNotFoundException for missing inputs and InvalidDataException when the finished
    /// archive fails validation.
    /// </summary>
    public static async Task<string> BuildAsync(
        string sourceMcpFolder,
        string iconPath,
        string projectName,
        string serverName,
        string projectFolder,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // Full paths are needed because the manifest's default folder is later compared with
        // projectFolder, and relative paths are taken against the module root.
        sourceMcpFolder = Path.GetFullPath(sourceMcpFolder);
        projectFolder = Path.GetFullPath(projectFolder);
        outputPath = Path.GetFullPath(outputPath);

        var sourceServer = Path.Combine(sourceMcpFolder, "central-brain-mcp-server.js");
        var sourcePackage = Path.Combine(sourceMcpFolder, "package.json");
        var sourceModules = Path.Combine(sourceMcpFolder, "node_modules");
        // Both dependency checks look for a package.json inside the package folder, so a package
        // folder that exists without that file still fails here.
        RequireFile(sourceServer, "MCP server script");
        RequireFile(sourcePackage, "MCP package manifest");
        RequireFile(Path.Combine(sourceModules, "@modelcontextprotocol", "sdk", "package.json"), "MCP SDK dependency");
        RequireFile(Path.Combine(sourceModules, "zod", "package.json"), "MCP schema dependency");
        if (!Directory.Exists(projectFolder))
        {
            throw new DirectoryNotFoundException("The project folder does not exist: " + projectFolder);
        }

        // A path with no directory part, such as a root path, falls back to the project folder.
        var outputDirectory = Path.GetDirectoryName(outputPath) ?? projectFolder;
        Directory.CreateDirectory(outputDirectory);
        // Builds a unique hidden sibling, e.g. "/out/proj.mcpb" gives "/out/.proj.mcpb.<32 hex
        // digits>.tmp", so a half-written archive never takes the real name.
        var temporaryOutput = Path.Combine(outputDirectory, "." + Path.GetFileName(outputPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing or blank icon path is not an error; the archive and the manifest simply
            // leave the icon out.
            var hasIcon = !string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath);
            var manifest = BuildManifest(projectName, serverName, projectFolder, hasIcon, ResolveDesktopExecutable());
            var manifestJson = manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

            // The archive is built and disposed inside this block, so its central directory is
            // written before ValidateBuiltArchive reopens the file.
            await Task.Run(() =>
            {
                // CreateNew throws if the file already exists, which the GUID in the name makes
                // unlikely.
                using var zipStream = new FileStream(temporaryOutput, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, false);
                using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false);

                AddFile(archive, sourceServer, "server/index.js");
                AddFile(archive, sourcePackage, "package.json");
                if (hasIcon)
                {
                    AddFile(archive, iconPath, "icon.png");
                }

                // Cancellation is checked once per dependency file; the exception it throws still
                // reaches the finally block, which removes the partial file.
                var fullModuleRoot = Path.GetFullPath(sourceModules);
                foreach (var filePath in Directory.EnumerateFiles(fullModuleRoot, "*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relativePath = Path.GetRelativePath(fullModuleRoot, filePath);
                    if (ShouldIgnore(relativePath))
                    {
                        continue;
                    }

                    // Zip entry names use forward slashes, so Windows separators are replaced; for
                    // example "zod\lib\index.js" becomes "node_modules/zod/lib/index.js".
                    var entryName = "node_modules/" + relativePath.Replace(Path.DirectorySeparatorChar, '/');
                    AddFile(archive, filePath, entryName);
                }

                // manifest.json is written last, from JSON already serialized with indentation.
                var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Fastest);
                using var manifestStream = manifestEntry.Open();
                // UTF8Encoding(false) writes no byte-order mark ahead of the JSON.
                using var writer = new StreamWriter(manifestStream, new System.Text.UTF8Encoding(false), leaveOpen: false);
                writer.Write(manifestJson);
            }, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // Validation runs before the existing output is touched, so a bad build leaves any
            // earlier archive in place.
            ValidateBuiltArchive(temporaryOutput, projectFolder);
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }

            File.Move(temporaryOutput, outputPath);
            return outputPath;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only deletes
            // leftovers from a failure; errors during that cleanup are swallowed so they don't
            // hide the original exception.
            try { if (File.Exists(temporaryOutput)) File.Delete(temporaryOutput); } catch { }
        }
    }

    private static JsonObject BuildManifest(string projectName, string serverName, string projectFolder, bool hasIcon, string desktopExecutable)
    {
        // The suffix is added only once. For example, "lorranor-central-brain" becomes
        // "lorranor-central-brain-desktop-extension", and a name that already ends with the suffix
        // is kept as is.
        var extensionName = serverName.EndsWith("-desktop-extension", StringComparison.OrdinalIgnoreCase)
            ? serverName
            : serverName + "-desktop-extension";

        var manifest = new JsonObject
        {
            ["manifest_version"] = "0.3",
            ["name"] = extensionName,
            ["display_name"] = "LorraNor Central Brain - " + projectName,
            ["version"] = GetApplicationVersion(),
            ["description"] = "Search and read the prepared local knowledge in the Central Brain project " + projectName + ".",
            ["long_description"] = "A local, read-only MCP server for the LorraNor Central Brain project " + projectName + ". It can list, keyword-search, semantically search, and read prepared project content."
        };

        manifest["author"] = new JsonObject { ["name"] = "LorraNor" };
        // The args entries are literal placeholder strings, not paths; ValidateBuiltArchive
        // requires exactly these three values in this order. The env object is empty when no
        // desktop executable is found.
        manifest["server"] = new JsonObject
        {
            ["type"] = "node",
            ["entry_point"] = "server/index.js",
            ["mcp_config"] = new JsonObject
            {
                ["command"] = "node",
                ["args"] = new JsonArray
                {
                    "${__dirname}/server/index.js",
                    "--root",
                    "${user_config.project_folder}"
                },
                ["env"] = string.IsNullOrWhiteSpace(desktopExecutable)
                    ? new JsonObject()
                    : new JsonObject { ["CENTRAL_BRAIN_MCP_EXECUTABLE"] = desktopExecutable }
            }
        };
        // Each tool entry carries only a name and a description, built by Tool.
        manifest["tools"] = new JsonArray
        {
            Tool("central_brain_ping", "Confirm the Central Brain server is running and show its project folder."),
            Tool("list_files", "List files available in the configured Central Brain project."),
            Tool("read_file", "Read a prepared text-based project file."),
            Tool("search_text", "Search prepared project files and return matching previews."),
            Tool("semantic_search", "Search the project's local vector collection by meaning and return relevant passages."),
            Tool("memory_checkpoint", "Save a short decision, fact, open question, todo or summary to the project's memory so it survives this chat."),
            Tool("memory_recall", "Search the project's memory (notes and project brief) before answering about earlier work."),
            Tool("memory_compact", "Replace the project brief with an updated summary of everything important so far.")
        };
        manifest["keywords"] = new JsonArray("knowledge", "documents", "local", "search", "rag", "memory");
        manifest["compatibility"] = new JsonObject
        {
            ["platforms"] = new JsonArray("darwin", "win32", "linux"),
            ["runtimes"] = new JsonObject { ["node"] = ">=18.0.0" }
        };
        // The default is the full project path given to BuildAsync; validation later compares it
        // with that path.
        manifest["user_config"] = new JsonObject
        {
            ["project_folder"] = new JsonObject
            {
                ["type"] = "directory",
                ["title"] = "Central Brain project folder",
                ["description"] = "Choose the project output folder that Claude may search and read.",
                ["required"] = true,
                ["multiple"] = false,
                ["default"] = projectFolder
            }
        };
        if (hasIcon)
        {
            manifest["icon"] = "icon.png";
        }

        return manifest;
    }

    private static string ResolveDesktopExecutable()
    {
        // The running process is used unless it is the dotnet host, in which case its path would
        // point at the runtime rather than the application.
        var processPath = Environment.ProcessPath ?? "";
        if (!string.IsNullOrWhiteSpace(processPath) &&
            File.Exists(processPath) &&
            !string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(processPath);
        }

        // The fallback is the application's executable in the base directory, with ".exe" on
        // Windows; an empty string means neither was found.
        var executableName = OperatingSystem.IsWindows() ? "LorraNor.FenviTia.exe" : "LorraNor.FenviTia";
        var candidate = Path.Combine(AppRuntimePaths.BaseDirectory, executableName);
        return File.Exists(candidate) ? Path.GetFullPath(candidate) : "";
    }

    private static JsonObject Tool(string name, string description) =>
        new()
        {
            ["name"] = name,
            ["description"] = description
        };

    private static string GetApplicationVersion()
    {
        var version = FenviTiaBuildInfo.DisplayVersion;
        // A blank version or "unknown", in any case, falls back to "1.0.0".
        return !string.IsNullOrWhiteSpace(version) && !string.Equals(version, "unknown", StringComparison.OrdinalIgnoreCase)
            ? version
            : "1.0.0";
    }

    private static string RequiredArgument(IReadOnlyList<string> args, string name)
    {
        // A switch that is missing, or present with a blank value, throws ArgumentException.
        var value = OptionalArgument(args, name, "");
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Missing required " + name + " argument.");
        }

        return value;
    }

    private static string OptionalArgument(IReadOnlyList<string> args, string name, string fallback)
    {
        // Scanning starts at 1 to skip the command switch and stops before the last item, so a
        // switch given as the final argument has no value and yields the fallback. The token after
        // the first match is taken as the value whatever it is.
        for (var index = 1; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return fallback;
    }

    /// <summary>
    /// Any path segment matching one of these names, in any case, excludes the file.
    /// </summary>
    private static readonly HashSet<string> IgnoredDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "test",
        "tests",
        ".bin",
        ".cache"
    };

    private static void AddFile(ZipArchive archive, string sourcePath, string entryName)
    {
        archive.CreateEntryFromFile(sourcePath, entryName, CompressionLevel.Fastest);
    }

    private static bool ShouldIgnore(string relativePath)
    {
        // Every segment is checked, including the file name itself, so a file named "test" is also
        // skipped.
        var segments = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => IgnoredDirectoryNames.Contains(segment)))
        {
            return true;
        }

        // Path.GetExtension returns only the last extension, so type declarations such as
        // "index.d.ts" are skipped as ".ts".
        var extension = Path.GetExtension(relativePath);
        return extension.Equals(".map", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ts", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ps1", StringComparison.OrdinalIgnoreCase);
    }

    private static void RequireFile(string path, string label)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(label + " was not found.", path);
        }
    }

    private static void ValidateBuiltArchive(string archivePath, string expectedProjectFolder)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var requiredEntries = new[]
        {
            "manifest.json",
            "server/index.js",
            "package.json",
            "node_modules/@modelcontextprotocol/sdk/package.json",
            "node_modules/zod/package.json"
        };

        foreach (var entryName in requiredEntries)
        {
            var entry = archive.GetEntry(entryName);
            // Every required entry must exist and be non-empty; manifest.json is exempt from the
            // length check because its content is parsed and checked below.
            if (entry is null || (!string.Equals(entryName, "manifest.json", StringComparison.Ordinal) && entry.Length == 0))
            {
                throw new InvalidDataException("Claude extension is missing required entry: " + entryName);
            }
        }

        // Backslashes are normalized first, so a name is rejected if it starts with "/" or has a
        // ".." segment in either separator style; for example, "node_modules/../x" is rejected.
        foreach (var entry in archive.Entries)
        {
            var normalizedName = entry.FullName.Replace('\\', '/');
            if (normalizedName.StartsWith("/", StringComparison.Ordinal) ||
                normalizedName.Split('/', StringSplitOptions.RemoveEmptyEntries).Contains("..", StringComparer.Ordinal))
            {
                throw new InvalidDataException("Claude extension contains an unsafe archive path: " + entry.FullName);
            }
        }

        using var manifestStream = archive.GetEntry("manifest.json")!.Open();
        var manifest = JsonNode.Parse(manifestStream);
        // The manifest stream is parsed as JSON; GetValue<string> throws if a field exists but is
        // not a string.
        if (manifest?["manifest_version"]?.GetValue<string>() != "0.3")
        {
            throw new InvalidDataException("Claude extension manifest version is not 0.3.");
        }

        if (manifest?["server"]?["type"]?.GetValue<string>() != "node" ||
            manifest?["server"]?["entry_point"]?.GetValue<string>() != "server/index.js")
        {
            throw new InvalidDataException("Claude extension manifest has an invalid Node entry point.");
        }

        const string expectedProjectFolderExpression = "${user_config.project_folder}";
        // The arguments must match the expected three strings exactly, ordinally and in order; a
        // null element is compared as an empty string.
        var arguments = manifest?["server"]?["mcp_config"]?["args"] as JsonArray;
        var expectedArguments = new[] { "${__dirname}/server/index.js", "--root", expectedProjectFolderExpression };
        if (arguments is null || arguments.Count != expectedArguments.Length ||
            !arguments.Select(node => node?.GetValue<string>() ?? "").SequenceEqual(expectedArguments, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Claude extension manifest has invalid server arguments.");
        }

        // A missing default becomes an empty string. Both sides are resolved to full paths and
        // compared ignoring case.
        var configuredFolder = manifest?["user_config"]?["project_folder"]?["default"]?.GetValue<string>() ?? "";
        if (!string.Equals(Path.GetFullPath(configuredFolder), Path.GetFullPath(expectedProjectFolder), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Claude extension manifest points at the wrong project folder.");
        }
    }
}
