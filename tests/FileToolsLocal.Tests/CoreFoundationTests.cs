using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

/// <summary>
/// Each test gets its own temp folder, which is deleted with everything in it afterwards.
/// </summary>
public sealed class CoreFoundationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-core-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task LicenceIsRequiredAndAMadeUpKeyIsRefused()
    {
        // Expects no licence in the test environment; the status is awaited for up to 3 s.
        var status = await LicenseValidator.GetHeadlessLicenseStatusAsync(TimeSpan.FromSeconds(3));
        Assert.False(status.Licensed);
        Assert.Equal("none", status.Source);

        var activation = await LicenseValidator.ActivateLicenseKeyAsync("MADE-UP-KEY-0000");
        Assert.False(activation.Success);
        // A refused key must not be stored.
        Assert.True(string.IsNullOrWhiteSpace(LicenseStorage.LoadLicenseKey()));
    }

    [Fact]
    public void RegistryCreatesSavesListsAndLoadsAProject()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        var registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        var project = registry.CreateProject(new ProjectCreateRequest { Name = "Board Papers 2026", SourceFolder = source, OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false);

        // The folder name comes from the project name: "Board Papers 2026" becomes
        // "board-papers-2026-llmfiles" under the output root.
        Assert.Equal(Path.Combine(_root, "out", "board-papers-2026-llmfiles"), project.ProjectFolder);
        project.Processing.OcrLanguage = "deu";
        registry.SaveProject(project);

        // A second registry on the same folder proves the project was written to disk.
        var item = Assert.Single(new FenviTiaRegistryService(Path.Combine(_root, "appdata")).ListProjects());
        Assert.Equal(project.ProjectId, item.ProjectId);
        var loaded = registry.LoadProject(item.ProjectFilePath);
        Assert.Equal(project.ProjectId, loaded.ProjectId);
        Assert.Equal("deu", loaded.Processing.OcrLanguage);
        Assert.Equal(source, Assert.Single(FenviTiaProjectSources.Get(loaded)));

        // With overwrite false, a second project with the same name is refused, and a request with
        // no source folder is rejected.
        Assert.Throws<InvalidOperationException>(() => registry.CreateProject(new ProjectCreateRequest { Name = "Board Papers 2026", SourceFolder = source, OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false));
        Assert.Throws<ArgumentException>(() => registry.CreateProject(new ProjectCreateRequest { Name = "No sources", OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false));
    }
}
