/*
 * Covers the per-project memory note store, passphrase-protected portable packages, syncing
 * between two identities through a shared folder, and recovery of an interrupted package update.
 * Each test works under its own temp folder, which Dispose removes. NewOwnerProject builds the
 * common starting point: a project with a text file, a binary file and a private memory note,
 * owned by the identity in "profile-a". Importing tests then open the package as a second identity
 * in "profile-b", so ownership and sync can be checked across two devices on one machine.
 */
using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

public sealed class MemoryAndPortableTests : IDisposable
{
    /// <summary>
    /// The same passphrase is used for every export and import here.
    /// </summary>
    private const string Pass = "correct horse battery staple";
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-memory-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each name gets its own app data, source and output folders, so several projects in one test
    /// never share a registry.
    /// </summary>
    private FenviTiaProject NewProject(string name)
    {
        var registry = new FenviTiaRegistryService(Path.Combine(_root, name + "-appdata"));
        var source = Directory.CreateDirectory(Path.Combine(_root, name + "-source")).FullName;
        return registry.CreateProject(new ProjectCreateRequest { Name = name, SourceFolder = source, OutputRootFolder = Path.Combine(_root, name + "-out") }, overwrite: false);
    }

    /// <summary>An owner project with two prepared files and a personal memory note, shared by identity A.</summary>
    private (FenviTiaProject Project, PortableProjectIdentity Owner) NewOwnerProject()
    {
        var project = NewProject("Owner");
        // CreateProject must already have made the prepared and chunks folders, because
        // WriteAllText does not create missing directories.
        File.WriteAllText(Path.Combine(project.ProjectFolder, "prepared", "minutes.md"), "# Minutes\nBudget approved.");
        // Binary bytes, including one above 127, check that the package copies files byte for byte
        // and not as text.
        File.WriteAllBytes(Path.Combine(project.ProjectFolder, "chunks", "minutes.bin"), [1, 2, 3, 250]);
        // This note is expected not to travel: the imported copy has no memory folder.
        ProjectMemoryStore.Open(project.ProjectFolder).Append("fact", "Private note that stays on this device.", null, "test");
        var owner = PortableProjectIdentity.LoadOrCreate(Path.Combine(_root, "profile-a"));
        project.Portable = PortableProjectSync.CreateOwner(project.ProjectFolder, "", owner, project.ProjectId);
        return (project, owner);
    }

    [Fact]
    public void MemoryNotesAreSearchedCompactedAndResumed()
    {
        var folder = NewProject("Memory").ProjectFolder;
        var store = ProjectMemoryStore.Open(folder);
        store.Append("decision", "Use PostgreSQL for the shared index.", ["database"], "claude");
        store.Append("fact", "The board meets on the first Monday.", ["board"], "gpt");
        store.Append("todo", "Write the index migration script.", null, "claude");
        // Appending the same type, text, tags and source again stores nothing new and returns
        // Created false.
        Assert.False(store.Append("decision", "Use PostgreSQL for the shared index.", ["database"], "claude").Created);

        // The lowercase query matches the capitalised text, so search ignores case.
        Assert.Equal("decision", Assert.Single(store.Search("postgresql", 10)).Type);
        var before = store.BuildResume();
        // Without any brief, all three notes count as added since the brief.
        Assert.Equal(3, before.NotesSinceBrief);
        Assert.Contains("Use PostgreSQL", before.Text);
        Assert.Equal("todo", Assert.Single(before.OpenItems).Type);

        // Compact returns 3, the number of notes it folded into the new brief.
        Assert.Equal(3, store.Compact("PostgreSQL chosen; migration script pending.", null, "claude"));
        // The store is reopened from disk, so the brief must have been persisted.
        var after = ProjectMemoryStore.Open(folder).BuildResume();
        Assert.Equal("PostgreSQL chosen; migration script pending.", after.Brief);
        Assert.Equal(0, after.NotesSinceBrief);
        // The total stays at 3, so compaction keeps the notes, while none count as added since the
        // brief.
        Assert.Equal(3, after.TotalNotes);
        Assert.Empty(after.OpenItems);
        // Once a brief exists, the resume text begins with it.
        Assert.StartsWith("BRIEF", after.Text);
    }

    [Fact]
    public void NoteOfUnknownTypeIsRefusedAsInvalidRequest()
    {
        var store = ProjectMemoryStore.Open(NewProject("Types").ProjectFolder);
        // An unknown note type raises ArgumentException, and the count stays 0, so nothing is
        // written.
        Assert.Throws<ArgumentException>(() => store.Append("rumour", "Someone said so.", null, "gpt"));
        Assert.Equal(0, store.Count);
    }

    [Fact]
    public void PackageOpensElsewhereWithSameFilesAndAChangedByteIsRefused()
    {
        var (project, owner) = NewOwnerProject();
        var archive = Path.Combine(_root, "copy.cbportable");
        // The package service is disposed right after the export.
        using (var packages = new PortableProjectPackageService(owner)) packages.Export(project, archive, Pass);

        var profileB = Path.Combine(_root, "profile-b");
        using var reader = PortableProjectIdentity.LoadOrCreate(profileB);
        using var importer = new PortableProjectPackageService(reader);
        // A different identity imports the package into a new folder with the same passphrase.
        var copy = importer.Import(archive, Path.Combine(_root, "copy"), Pass).Project;
        foreach (var relative in new[] { "prepared/minutes.md", "chunks/minutes.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(project.ProjectFolder, relative)), File.ReadAllBytes(Path.Combine(copy.ProjectFolder, relative)));
        Assert.False(Directory.Exists(Path.Combine(copy.ProjectFolder, "memory")));
        Assert.True(copy.Portable.Imported);
        // Ownership stays with the exporting profile's root, not with the importing profile.
        Assert.False(DeviceProjectOwnership.IsLocallyOwned(copy, profileB));
        Assert.True(DeviceProjectOwnership.IsLocallyOwned(copy, owner.ProfileRoot));

        var bytes = File.ReadAllBytes(archive);
        // Flipping the lowest bit of the middle byte changes the archive in a single bit.
        bytes[bytes.Length / 2] ^= 0x01;
        File.WriteAllBytes(archive, bytes);
        Assert.Throws<InvalidDataException>(() => importer.Import(archive, Path.Combine(_root, "tampered"), Pass));
        // A rejected import leaves no partly written target folder behind.
        Assert.False(Directory.Exists(Path.Combine(_root, "tampered")));
    }

    [Fact]
    public async Task CopiesExchangeEventsAndSnapshotsThroughTheSharedFolder()
    {
        var (project, owner) = NewOwnerProject();
        var archive = Path.Combine(_root, "copy.cbportable");
        var ownerPackages = new PortableProjectPackageService(owner);
        ownerPackages.Export(project, archive, Pass);
        using var member = PortableProjectIdentity.LoadOrCreate(Path.Combine(_root, "profile-b"));
        var memberPackages = new PortableProjectPackageService(member);
        var copy = memberPackages.Import(archive, Path.Combine(_root, "copy"), Pass).Project;
        var shared = Directory.CreateDirectory(Path.Combine(_root, "shared")).FullName;

        var a = PortableProjectSync.Open(project.ProjectFolder, project.Portable, owner);
        var b = PortableProjectSync.Open(copy.ProjectFolder, copy.Portable, member);
        a.ConnectFolder(shared); b.ConnectFolder(shared);
        // The member records a join request asking for the Contributor role under the name Bob.
        b.RequestAccess("Contributor", "Bob");
        // The member syncs first so its request reaches the shared folder before the owner reads
        // it.
        b.Sync(); a.Sync();
        // The owner sees exactly one join request and approves it as Contributor.
        a.ApproveDevice(Assert.Single(a.GetJoinRequests()), "Contributor");
        a.WriteMemory("decision", "Ship the beta in March.", ["release"], "test");
        // The owner syncs to publish the note and the approval, and the member then syncs to pull
        // them.
        a.Sync(); b.Sync();
        var note = Assert.Single(b.ReadMemory(), n => n.Text == "Ship the beta in March.");
        // The note keeps the device id of the owner that wrote it.
        Assert.Equal(owner.DeviceId, note.Attribution.DeviceId);
        Assert.Equal("Contributor", b.GetStatus().Role);

        File.WriteAllText(Path.Combine(project.ProjectFolder, "prepared", "minutes.md"), "# Minutes\nBudget revised.");
        // The owner publishes a snapshot holding the edited file, and the member applies the
        // newest snapshot from the same folder.
        await ownerPackages.PublishToSharedFolderAsync(project, shared);
        await memberPackages.ApplyLatestSharedSnapshotAsync(copy, shared);
        Assert.Equal("# Minutes\nBudget revised.", File.ReadAllText(Path.Combine(copy.ProjectFolder, "prepared", "minutes.md")));
        // After applying, both sides point at the same snapshot id.
        Assert.Equal(project.Portable.CurrentSnapshotId, copy.Portable.CurrentSnapshotId);
        Assert.True(File.Exists(Path.Combine(copy.ProjectFolder, ".lorranor", "project.json")));
        // A fresh sync session on the copy still reads the shared note after the snapshot was
        // applied.
        Assert.Contains(PortableProjectSync.Open(copy.ProjectFolder, copy.Portable, member).ReadMemory(), n => n.Text == "Ship the beta in March.");
    }

    [Fact]
    public void UpdateInterruptedBetweenItsSwapStepsIsCompletedOnRecovery()
    {
        // Sets up the state between swap steps: the live folder has already been renamed to
        // ".copy-portable-backup", while ".copy-portable-staging" holds the new content that has
        // not yet been moved into place.
        var root = Directory.CreateDirectory(Path.Combine(_root, "copy")).FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "old");
        var staging = Directory.CreateDirectory(Path.Combine(_root, ".copy-portable-staging")).FullName;
        File.WriteAllText(Path.Combine(staging, "a.txt"), "new");
        Directory.Move(root, Path.Combine(_root, ".copy-portable-backup"));

        // Recovery is given only the live folder path and works out the staging and backup names
        // beside it.
        PortableProjectPackageService.RecoverInterruptedUpdate(root);

        // The staged content now sits at the live path, and neither the staging nor the backup
        // folder remains.
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(Directory.Exists(staging));
        Assert.False(Directory.Exists(Path.Combine(_root, ".copy-portable-backup")));
    }
}
