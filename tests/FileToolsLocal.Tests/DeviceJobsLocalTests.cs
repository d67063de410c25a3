using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

/// <summary>
/// Device jobs on the owning computer, as the app's local requester submits them. The same jobs
/// over the LAN are in DeviceJobsAndFleetTests, held out until the LAN server compiles.
/// </summary>
public sealed class DeviceJobsLocalTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-jobs-local-").FullName;
    private readonly FenviTiaRegistryService _registry;
    private readonly FenviTiaProject _project;
    private readonly DeviceJobService _jobs;

    public DeviceJobsLocalTests()
    {
        _registry = new FenviTiaRegistryService(Path.Combine(_root, "app"));
        var source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        var file = Path.Combine(source, "minutes.txt");
        File.WriteAllText(file, "The board approved the annual budget.");
        _project = _registry.CreateProject(new ProjectCreateRequest { Name = "Board", SourceFolder = source, OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false);
        var assets = new ProjectAssetService(_project.ProjectFolder);
        var preview = assets.PreviewAsync([new ProjectAssetSelection { SourcePath = file, Kind = ProjectAssetSelectionKind.File }]).GetAwaiter().GetResult();
        assets.CommitAsync(preview.Select(c => new ProjectAssetDecision
        { SourcePath = c.SourcePath, Action = ProjectAssetAction.Add, StorageMode = c.StorageMode, ExpectedContentHash = c.ContentHash })).GetAwaiter().GetResult();
        _jobs = new DeviceJobService(_registry, new DeviceJobServiceOptions
        {
            Authorize = (device, projectId, _) => new DeviceJobAuthorization { Allowed = device == DeviceJobService.LocalRequesterId, Epoch = "local-owner:" + projectId }
        });
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ASubmittedPrepareJobRunsAndPreparesTheRetainedAsset()
    {
        var submitted = await _jobs.SubmitAsync(new DeviceJobRequest { RequestId = "prepare-1", ProjectId = _project.ProjectId, Kind = DeviceJobKind.PrepareProject }, DeviceJobService.LocalRequesterId);
        Assert.Equal(DeviceJobState.Queued, submitted.State);

        var ran = await _jobs.RunNextAsync();
        Assert.True(ran!.State == DeviceJobState.Completed, ran.Error);
        var prepared = Assert.Single(new FenviTiaStateStore(_registry).ListFiles(_project));
        Assert.Contains("annual budget", File.ReadAllText(prepared.PreparedTextPath));
    }

    [Fact]
    public async Task CancellingAQueuedJobCancelsItAndNothingRuns()
    {
        var submitted = await _jobs.SubmitAsync(new DeviceJobRequest { RequestId = "index-1", ProjectId = _project.ProjectId, Kind = DeviceJobKind.IndexProject }, DeviceJobService.LocalRequesterId);
        Assert.Equal(DeviceJobState.Cancelled, (await _jobs.CancelAsync(submitted.JobId, DeviceJobService.LocalRequesterId)).State);

        Assert.Null(await _jobs.RunNextAsync());
        Assert.Equal(DeviceJobState.Cancelled, (await _jobs.GetAsync(submitted.JobId))!.State);
    }
}
