using System.Net;
using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

/// <summary>
/// Two devices in one run, each with its own settings folder; servers listen on 127.0.0.1 only.
/// The guest pairs with the owner by quick-connect code, then works on the owner's project.
/// </summary>
public sealed class DeviceJobsAndFleetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-jobs-").FullName;
    private readonly List<IDisposable> _disposables = [];

    private sealed record Device(string Id, FenviTiaRegistryService Registry, SecureLanSettingsStore Lan,
        SecureLanIdentity Identity, SecureLanServer Server, List<LanSharedProject> Projects);

    public void Dispose()
    {
        foreach (var item in Enumerable.Reverse(_disposables)) item.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private Device Start(string name)
    {
        var lan = new SecureLanSettingsStore(Path.Combine(_root, name, "lan"));
        var identity = SecureLanIdentityStore.LoadOrCreate(lan);
        var port = PublishingTests.FreePort();
        lan.Update(s =>
        {
            s.Enabled = true; s.Port = port; s.DeviceName = name;
            SecureLanSettingsStore.ConfigureAccessCode(s, "123456", DateTime.UtcNow.AddMinutes(5), quickConnect: true);
        });
        var projects = new List<LanSharedProject>();
        var server = new SecureLanServer(lan, identity, () => projects,
            _ => Task.FromResult(new LanPairingDecision { Approve = true }), _ => Task.FromResult(true))
        { ListenAddress = IPAddress.Loopback };
        server.StartAsync().GetAwaiter().GetResult();
        _disposables.Add(identity);
        _disposables.Add(server);
        return new(identity.DeviceId, new FenviTiaRegistryService(Path.Combine(_root, name, "app")), lan, identity, server, projects);
    }

    /// <summary>The guest pairs with the owner's server and keeps the owner as a known peer.</summary>
    private static Task<LanKnownPeer> PairAsync(Device guest, Device owner) =>
        new SecureLanClient(guest.Lan, guest.Identity).QuickConnectAsync(new LanDiscoveryBeacon
        {
            DeviceId = owner.Id, DeviceName = "Owner", Address = "127.0.0.1", Port = owner.Lan.Load().Port,
            CertificateBase64 = Convert.ToBase64String(owner.Identity.Certificate.RawData), PairingAvailable = true
        }, "123456");

    /// <summary>A project owned by the device, with one retained text asset, shared through its server.</summary>
    private async Task<FenviTiaProject> ProjectAsync(Device device, string text)
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, device.Id, "source")).FullName;
        var file = Path.Combine(source, "minutes.txt");
        File.WriteAllText(file, text);
        var project = device.Registry.CreateProject(new ProjectCreateRequest
        { Name = "Board", SourceFolder = source, OutputRootFolder = Path.Combine(_root, device.Id, "out") }, overwrite: false);
        project.Memory.Enabled = true;
        device.Registry.SaveProject(project);
        await AddFileAsync(project, file);
        device.Projects.Add(new LanSharedProject
        {
            ProjectId = project.ProjectId, Name = project.Name, ProjectFolder = project.ProjectFolder,
            SourceFolder = project.SourceFolder, IsLocallyOwned = true, Sharing = project.LanSharing ?? new LanProjectSharingSettings()
        });
        return project;
    }

    private static async Task AddFileAsync(FenviTiaProject project, string file)
    {
        var assets = new ProjectAssetService(project.ProjectFolder);
        var preview = await assets.PreviewAsync([new ProjectAssetSelection { SourcePath = file, Kind = ProjectAssetSelectionKind.File }]);
        await assets.CommitAsync(preview.Select(c => new ProjectAssetDecision
        { SourcePath = c.SourcePath, Action = ProjectAssetAction.Add, StorageMode = c.StorageMode, ExpectedContentHash = c.ContentHash }));
    }

    /// <summary>The owner's job service, authorising requesters by the server's device policies as the app does.</summary>
    private static DeviceJobService Jobs(Device owner)
    {
        var jobs = new DeviceJobService(owner.Registry, new DeviceJobServiceOptions
        {
            Authorize = (device, projectId, _) =>
            {
                var decision = owner.Server.DevicePolicies.Authorize(device, projectId, DeviceAccessCapability.Processing);
                return new DeviceJobAuthorization { Allowed = decision.Allowed, Epoch = decision.Epoch, Reason = decision.Reason };
            }
        });
        owner.Server.DeviceJobs = jobs;
        return jobs;
    }

    /// <summary>The owner's project and job service, and the session of a paired guest allowed to process the project.</summary>
    private async Task<(FenviTiaProject, DeviceJobService, SecureLanClientSession)> GuestMayProcessAsync(string text)
    {
        Device owner = Start("owner"), guest = Start("guest");
        var project = await ProjectAsync(owner, text);
        var jobs = Jobs(owner);
        var peer = await PairAsync(guest, owner);
        owner.Server.DevicePolicies.SaveGrant(guest.Id, new DeviceAccessGrant { AllowProcessing = true, IncludedProjectIds = [project.ProjectId] });
        return (project, jobs, await new SecureLanClient(guest.Lan, guest.Identity).ConnectAsync(peer));
    }

    [Fact]
    public async Task AJobSubmittedFromTheGuestRunsOnTheOwnerAndItsResultComesBack()
    {
        var (project, jobs, connected) = await GuestMayProcessAsync("The board approved the annual budget.");
        await using var session = connected;
        var submitted = await session.SubmitJobAsync(new DeviceJobRequest { RequestId = "prepare-1", ProjectId = project.ProjectId, Kind = DeviceJobKind.PrepareProject });
        Assert.Equal(DeviceJobState.Queued, submitted.State);

        var ran = await jobs.RunNextAsync();
        Assert.Equal(DeviceJobState.Completed, ran!.State);
        var returned = await session.GetJobAsync(submitted.JobId, project.ProjectId);
        Assert.Equal(DeviceJobState.Completed, returned.State);
        Assert.Equal(submitted.JobId, Assert.Single(await session.ListJobsAsync(project.ProjectId)).JobId);
    }

    [Fact]
    public async Task CancellingAQueuedJobOverTheLanCancelsItAndNothingRuns()
    {
        var (project, jobs, connected) = await GuestMayProcessAsync("Minutes");
        await using var session = connected;
        var submitted = await session.SubmitJobAsync(new DeviceJobRequest { RequestId = "index-1", ProjectId = project.ProjectId, Kind = DeviceJobKind.IndexProject });
        Assert.Equal(DeviceJobState.Cancelled, (await session.CancelJobAsync(submitted.JobId, project.ProjectId)).State);

        Assert.Null(await jobs.RunNextAsync());
        Assert.Equal(DeviceJobState.Cancelled, (await jobs.GetAsync(submitted.JobId))!.State);
    }

    [Fact]
    public async Task AFleetWorkerPreparesAFileAndTheCoordinatorAcceptsTheText()
    {
        Device worker = Start("worker"), coordinator = Start("coordinator");
        var project = await ProjectAsync(coordinator, "Fleet minutes: the budget passed.");
        await PairAsync(coordinator, worker);
        new DeviceAccessPolicyStore(coordinator.Lan).SaveGrant(worker.Id, new DeviceAccessGrant { AllowProcessing = true, IncludedProjectIds = [project.ProjectId] });
        var coordinatorFleet = new FleetSettingsStore(Path.Combine(_root, "coordinator", "fleet"));
        coordinatorFleet.Update(s => { s.Role = FleetRole.Coordinator; s.ApprovedWorkerIds.Add(worker.Id); });
        var workerFleet = new FleetSettingsStore(Path.Combine(_root, "worker", "fleet"));
        workerFleet.Update(s => { s.Role = FleetRole.Worker; s.ResourcesEnabled = true; s.CoordinatorDeviceId = coordinator.Id; });
        worker.Server.FleetWorker = new FleetWorkerService(worker.Registry, worker.Lan, workerFleet, () => false);
        var fleet = new FleetCoordinatorService(coordinator.Registry, coordinator.Lan, coordinator.Identity, coordinatorFleet, () => false);

        Assert.Single(await fleet.QueueProjectAsync(project.ProjectId));
        await fleet.RunNextAsync();

        var job = Assert.Single(await fleet.ListJobsAsync());
        Assert.True(job.State == FleetJobState.Ready, job.Message);
        Assert.Contains("the budget passed", File.ReadAllText(Path.Combine(project.ProjectFolder, ".lorranor", "fleet-results", job.JobId, "prepared.txt")));

        // The owner adds a file and runs the project again; a copy still lists every document under its original file's name.
        var roof = Path.Combine(project.SourceFolder, "roof.txt");
        File.WriteAllText(roof, "The roof repair starts in May.");
        await AddFileAsync(project, roof);
        await new FenviTiaWorkflowService(coordinator.Registry).PrepareProjectAsync(project);
        using var owner = PortableProjectIdentity.LoadOrCreate(Path.Combine(_root, "owner-profile"));
        project.Portable = PortableProjectSync.CreateOwner(project.ProjectFolder, "", owner, project.ProjectId);
        var archive = Path.Combine(_root, "board.cbportable");
        using (var packages = new PortableProjectPackageService(owner)) packages.Export(project, archive, "copy passphrase");
        using var reader = PortableProjectIdentity.LoadOrCreate(Path.Combine(_root, "reader-profile"));
        using var importer = new PortableProjectPackageService(reader);
        var copy = importer.Import(archive, Path.Combine(_root, "copy"), "copy passphrase").Project;
        var rows = new FenviTiaWorkflowService(coordinator.Registry).ListProjectFiles(copy).Select(f => f.ToString()).ToList();
        Assert.Contains("minutes.txt · Prepared", rows);
        Assert.Contains("roof.txt · Prepared", rows);
    }

    [Fact]
    public async Task AMemoryCheckpointOverTheLanIsRecalledOverTheLanButAPrivateNoteIsNot()
    {
        Device owner = Start("owner"), guest = Start("guest");
        var project = await ProjectAsync(owner, "Minutes");
        new ProjectMemoryStore(project.ProjectFolder, project.Memory).Append("fact", "Private budget ceiling is 90k", null, "owner",
            new MemoryWriteContext { Scope = "Private" });
        var peer = await PairAsync(guest, owner);
        owner.Server.DevicePolicies.SaveGrant(guest.Id, new DeviceAccessGrant { MemoryRead = true, MemoryContribute = true, IncludedProjectIds = [project.ProjectId] });

        await using var session = await new SecureLanClient(guest.Lan, guest.Identity).ConnectAsync(peer);
        var saved = await session.CheckpointMemoryAsync(project.ProjectId, new LanMemoryRequest
        { RequestId = "checkpoint-0001", Type = "decision", Text = "The board approved the annual budget" });
        Assert.True(saved.Created);

        var recalled = await session.RecallMemoryAsync(project.ProjectId, new LanMemoryRequest { Query = "budget" });
        Assert.Contains("approved the annual budget", recalled);
        Assert.DoesNotContain("90k", recalled);
    }
}
