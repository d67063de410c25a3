/*
 * Avalonia window for making, opening and sharing portable project copies: it saves an encrypted
 * export, inspects and imports a copy, manages a shared sync folder, and approves or revokes
 * people. The controls are built once in the constructor, and every button made through Action is
 * registered in _buttons so that ToggleButtons can enable or hide it by its label from the flags
 * _busy, _hasProject, _isOwner, _canExport and _inspected. Long work goes through Run, which
 * allows one operation at a time and links its cancellation to the window closing. When that work
 * ends, Run calls Refresh, which rebuilds the People and Activity rows from _actions.Read(). A
 * close request made while busy is held back until Run's finally block closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Security.Cryptography;

namespace FileToolsLocal.Mac;

/// <summary>
/// Five tabs share one feedback line and one Cancel button, and all project data comes from the
/// PortableProjectActions passed to the constructor.
/// </summary>
public sealed class PortableProjectWindow : Window
{
    readonly PortableProjectActions _actions;
    /// <summary>
    /// Cancelled in the Closed handler; each operation token is linked to it, so closing the window
    /// also cancels running work.
    /// </summary>
    readonly CancellationTokenSource _closed = new();
    readonly TabControl _tabs = new();
    readonly TextBlock _name = Label("Project copies & collaboration", 26, true);
    readonly TextBlock _status = Label("", 13);
    readonly TextBlock _feedback = Label("", 13);
    readonly TextBlock _preview = Label("Preview what will be shared before creating a copy.");
    readonly TextBlock _importPreview = Label("Preview this copy before opening it.");
    /// <summary>
    /// Result of the last successful Inspect. It is cleared whenever the package path or import
    /// passphrase text changes, and ImportAsync refuses to run without it because its owner key and
    /// snapshot id are passed on to Import.
    /// </summary>
    PortableImportPreview? _inspected;
    readonly TextBlock _syncDetail = Label("");
    readonly TextBlock _lastSync = Label("");
    readonly TextBlock _folder = Label("");
    readonly StackPanel _people = new() { Spacing = 10 };
    readonly StackPanel _activity = new() { Spacing = 10 };
    readonly TextBox _exportPass = Password("Choose a passphrase (at least 12 characters)");
    readonly TextBox _exportConfirm = Password("Repeat passphrase");
    readonly TextBox _package = Input("Choose an encrypted project copy");
    readonly TextBox _importPass = Password("Enter the passphrase from the sender");
    readonly TextBox _destination = Input("Choose a local parent folder");
    readonly TextBox _copyName = Input("New folder name");
    readonly TextBox _syncFolder = Input("Choose a shared folder accessible on this device");
    readonly TextBox _joinName = Input("Your name for this project");
    readonly TextBox _profileName = Input("Your local profile name");
    readonly ComboBox _mode = new() { ItemsSource = new[] { "Snapshot — use this copy offline", "Keep Synced — exchange approved updates" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly StackPanel _importSync = new() { Spacing = 8, IsVisible = false };
    /// <summary>
    /// Every button created by Action, in creation order. The first _persistentButtonCount entries
    /// come from Build; the rest are per-row buttons added by Refresh.
    /// </summary>
    readonly List<Button> _buttons = [];
    /// <summary>
    /// Assigned in Build; ToggleButtons checks for null before using it.
    /// </summary>
    Button _cancel = null!;
    /// <summary>
    /// Non-null only while Run is executing work; both Cancel and the window-close handlers cancel
    /// through it.
    /// </summary>
    CancellationTokenSource? _operation;
    bool _busy;
    /// <summary>
    /// Set when the user tries to close during an operation; Run's finally block then calls Close
    /// once the work has stopped.
    /// </summary>
    bool _closeRequested;
    /// <summary>
    /// Set by a successful export preview and required by ExportAsync; ImportAsync clears it so a
    /// new preview is needed afterwards.
    /// </summary>
    bool _hasPreview;
    bool _hasProject;
    bool _isOwner;
    bool _canExport;
    /// <summary>
    /// Captured right after Build, so Refresh can drop its previous per-row buttons without
    /// touching the page buttons.
    /// </summary>
    readonly int _persistentButtonCount;

    /// <summary>
    /// Field initialisers create the controls, Build lays them out, and only then are handlers
    /// attached. The profile-name texts set before Build therefore trigger no handler.
    /// </summary>
    internal PortableProjectWindow(PortableProjectActions actions, bool startWithImport = false)
    {
        _actions = actions;
        Title = "Project copies & collaboration";
        Width = 1040; Height = 830; MinWidth = 720; MinHeight = 580;
        Background = Solid("#0B0E14"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _package.IsReadOnly = true; _destination.IsReadOnly = true; _syncFolder.IsReadOnly = true;
        _profileName.Text = actions.LocalProfileName(); _joinName.Text = actions.LocalProfileName();
        _copyName.Text = "Shared Project";
        Content = Build();
        // Must follow Build, because every persistent button is added to _buttons while the pages
        // are built.
        _persistentButtonCount = _buttons.Count;
        // Any change to the chosen file or passphrase invalidates the earlier inspection, so a
        // stale owner fingerprint can't be used for the import.
        _package.TextChanged += (_, _) => ResetInspection();
        _importPass.TextChanged += (_, _) => ResetInspection();
        // Index 1 is Keep Synced, the only mode that needs the shared-folder controls.
        _mode.SelectionChanged += (_, _) => _importSync.IsVisible = _mode.SelectedIndex == 1;
        // While busy, the close is cancelled and the running operation is told to stop; Run's
        // finally block re-issues Close once _busy is false, and this time it goes through.
        Closing += (_, e) => { if (_busy) { e.Cancel = true; _closeRequested = true; _operation?.Cancel(); _feedback.Text = "Finishing safely before closing…"; } };
        Closed += (_, _) => { _closed.Cancel(); _operation?.Cancel(); };
        // The first Refresh waits until the window is open, so the project state is read after the
        // window is shown.
        Opened += (_, _) => Refresh();
        // Index 1 is the "Open a copy" tab.
        if (startWithImport) _tabs.SelectedIndex = 1;
    }

    /// <summary>
    /// Three grid rows: the intro sized to its content, the tabs filling the remaining height, and
    /// the feedback area with Cancel at the bottom.
    /// </summary>
    Control Build()
    {
        var intro = new StackPanel { Spacing = 7 };
        intro.Children.Add(_name); intro.Children.Add(_status);
        intro.Children.Add(Label("Take your searchable project with you. Keep personal settings on your own device."));
        _tabs.Items.Add(new TabItem { Header = "Create a copy", Content = Page(ExportPage()) });
        _tabs.Items.Add(new TabItem { Header = "Open a copy", Content = Page(ImportPage()) });
        _tabs.Items.Add(new TabItem { Header = "Sync", Content = Page(SyncPage()) });
        _tabs.Items.Add(new TabItem { Header = "People", Content = Page(PeoplePage()) });
        _tabs.Items.Add(new TabItem { Header = "Activity", Content = Page(ActivityPage()) });
        // Created through Action, so it also sits in _buttons; the ToggleButtons loop sets it like
        // any other button, and the line after the loop then overrides it to show only while busy.
        _cancel = Action("Cancel", () => { _operation?.Cancel(); return Task.CompletedTask; }); _cancel.IsVisible = false;
        var status = new StackPanel { Spacing = 8 };
        status.Children.Add(_feedback); status.Children.Add(_cancel);
        var grid = new Grid { RowDefinitions = new("Auto,*,Auto"), RowSpacing = 18, Margin = new(26) };
        grid.Children.Add(intro); Grid.SetRow(_tabs, 1); grid.Children.Add(_tabs); Grid.SetRow(status, 2); grid.Children.Add(status);
        return grid;
    }

    /// <summary>
    /// Three cards in order: preview, passphrase, save. ExportAsync enforces the same order by
    /// requiring _hasPreview and a valid passphrase.
    /// </summary>
    Control ExportPage() => Stack(
        Card("1 · Review the copy", "Share useful knowledge, with personal settings removed.",
            _preview,
            Action("Preview contents", async () => await Run("Reviewing the copy…", async token =>
            {
                var p = await _actions.Preview(token);
                // Counts come from the preview result; Size picks KB or MB for the total.
                _preview.Text = $"{p.FileCount:N0} files · {Size(p.TotalBytes)} · {p.ExcludedFileCount:N0} excluded files" +
                    "\nPrepared content, searchable knowledge, project reports, and shared project notes are included.";
                _preview.Text += "\n\n" + string.Join("\n", p.ContentPaths.Take(16));
                // The list is capped at 16 paths; with 20 paths, 16 are listed and then "… and 4
                // more files."
                if (p.ContentPaths.Count > 16) _preview.Text += $"\n… and {p.ContentPaths.Count - 16:N0} more files.";
                _hasPreview = true;
            }, "Done.")),
            Label("Credentials, personal AI memory, device settings, and connections to original source folders are excluded. Prepared documents may still contain private information; review them before sharing.")),
        Card("2 · Protect access", "Give the recipient the passphrase separately from the file.", _exportPass, _exportConfirm,
            Action("Generate a passphrase", () =>
            {
                // Twenty-four random bytes encode to exactly 32 Base64 characters with no '='
                // padding, well above the 12-character minimum; '+' and '/' are swapped for '-'
                // and '_' so the result has only letters, digits, '-' and '_'.
                var value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                _exportPass.Text = value; _exportConfirm.Text = value;
                return Task.CompletedTask;
            }),
            Action("Copy passphrase", async () =>
            {
                if (string.IsNullOrEmpty(_exportPass.Text)) { _feedback.Text = "Choose or generate a passphrase first."; return; }
                // If no clipboard is available nothing is copied and no message is shown.
                if (Clipboard is { } clipboard) { await clipboard.SetTextAsync(_exportPass.Text); _feedback.Text = "Passphrase copied. Send it separately from the copy."; }
            }),
            RevealPassphrases()),
        Card("3 · Save an encrypted copy", "The recipient can open this copy on Mac or Windows without processing the sources again.",
            Action("Save project copy…", ExportAsync, true),
            Label("A saved offline copy remains readable after access is revoked. Revoking access stops future approved updates; it cannot retrieve copies already saved."))
    );

    /// <summary>
    /// The Keep Synced controls are filled in here but start hidden; the mode selection handler
    /// shows them.
    /// </summary>
    Control ImportPage()
    {
        _importSync.Children.Add(Label("Both people need access to the same shared folder. The owner must approve this device before it receives future updates. Request access in People after opening your copy."));
        _importSync.Children.Add(_syncFolder);
        _importSync.Children.Add(Action("Choose shared folder…", () => ChooseFolder(_syncFolder, "Choose shared folder")));
        return Stack(
            Card("1 · Choose a project copy", "Open an encrypted copy supplied by the project owner.", _package,
                Action("Choose project copy…", ChoosePackage), _importPass,
                Action("Preview project copy", InspectAsync, true), _importPreview),
            Card("2 · Choose how to use it", "Prepared files and text are ready to use as soon as the copy is opened.", _mode,
                Label("Snapshot keeps this version available offline. Keep Synced uses a shared folder to exchange approved updates when you connect."), _importSync),
            Card("3 · Choose a local home", "Central Brain creates a new folder here. Existing project folders are never overwritten.", _destination,
                Action("Choose local parent folder…", () => ChooseFolder(_destination, "Choose local parent folder")), _copyName,
                Action("Open project copy", ImportAsync, true))
        );
    }

    /// <summary>
    /// Sync, Publish and Disconnect pass the action method itself as Run's work, so each receives
    /// the operation's cancellation token.
    /// </summary>
    Control SyncPage() => Stack(
        Card("Project status", "Your saved copy remains available while the shared folder is offline.",
            _syncDetail, _lastSync, _folder),
        Card("Shared folder", "Connect a folder shared through your existing cloud drive, network, or local storage. The owner publishes prepared project documents here for approved devices.",
            Action("Connect a shared folder…", ConnectAsync, true),
            Action("Sync now", () => Run("Checking for approved updates…", _actions.Sync, "Done.")),
            Action("Publish document updates", () => Run("Publishing approved document updates…", _actions.Publish, "Done.")),
            Action("Disconnect folder", () => Run("Disconnecting the shared folder…", _actions.Disconnect, "Done.")),
            Label("Central Brain confirms changes in this folder. Your drive service controls when they reach other devices."),
            Label("Disconnecting keeps your local copy. Reconnect to receive future approved updates. Central Brain does not grant access to your cloud drive."))
    );

    Control PeoplePage() => Stack(
        Card("Your local profile", "Choose the name to report with new requests from this device. This is not a signed-in account.",
            _profileName,
            Action("Save local profile name", () => Run("Saving your local profile…", token => _actions.UpdateProfile((_profileName.Text ?? "").Trim(), token), "Done."))),
        Card("Project access", "Viewer reads the project. Contributor can submit changes. Owner controls access and publication.",
            Action("Refresh people", () => { Refresh(); return Task.CompletedTask; }),
            _people),
        Card("Request access", "Send a request through the connected shared folder. The owner decides which role to approve.",
            _joinName, Action("Request to join", () => Run("Sending your join request…", token =>
            {
                // Throwing inside Run's work is caught there, so this message appears in the
                // feedback line as an ordinary error.
                var name = (_joinName.Text ?? "").Trim(); if (name.Length == 0) throw new InvalidOperationException("Enter your name before requesting access.");
                return _actions.RequestAccess(name, token);
            }, "Done."))),
        Card("Your control", "Only the owner can approve or revoke access.",
            Label("Owner-approved devices and owner-bound names are labeled separately. Local profile names and assistant model labels are reported details, not signed-in identities. A model that was not recorded is shown as Unknown."),
            Label("Revocation blocks future approved updates. People may retain knowledge and offline copies they already received."))
    );

    Control ActivityPage() => Stack(
        Card("Activity timeline", "See who proposed a change, the device it came from, and its reported approval status.",
            Action("Refresh activity", () => { Refresh(); return Task.CompletedTask; }),
            _activity)
    );

    /// <summary>
    /// The checks run in a fixed order before any picker opens: preview done, passphrase length,
    /// then the two passphrase fields matching.
    /// </summary>
    async Task ExportAsync()
    {
        if (!_hasPreview) { _feedback.Text = "Preview the copy before saving it."; return; }
        var pass = _exportPass.Text ?? "";
        if (pass.Length < 12) { _feedback.Text = "Choose a passphrase with at least 12 characters."; return; }
        if (pass != _exportConfirm.Text) { _feedback.Text = "The passphrases do not match."; return; }
        var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save encrypted project copy",
            SuggestedFileName = "Central Brain Project.cbportable",
            DefaultExtension = "cbportable",
            FileTypeChoices = [new("Central Brain project copy") { Patterns = ["*.cbportable"] }],
            ShowOverwritePrompt = false
        });
        // A cancelled picker, or a chosen item with no local file path, ends the export quietly.
        if (target?.TryGetLocalPath() is not { } archive) return;
        await Run("Creating your encrypted copy…", token => _actions.Export(archive, pass, token), "Project copy saved. Give the recipient its passphrase separately.");
        // The passphrase fields are cleared once Run returns, whether the export succeeded, failed
        // or was cancelled.
        _exportPass.Text = ""; _exportConfirm.Text = "";
    }

    /// <summary>
    /// The copy must already have been inspected; the owner key and snapshot id from that
    /// inspection are what Import is asked to expect.
    /// </summary>
    async Task ImportAsync()
    {
        if (_inspected is null) { _feedback.Text = "Preview this copy and review its owner fingerprint before opening it."; return; }
        var expectedOwner = _inspected.OwnerPublicKey;
        var expectedSnapshot = _inspected.SnapshotId;
        var package = _package.Text ?? ""; var parent = _destination.Text ?? ""; var childName = (_copyName.Text ?? "").Trim();
        var pass = _importPass.Text ?? "";
        if (!File.Exists(package)) { _feedback.Text = "Choose a project copy first."; return; }
        if (!Directory.Exists(parent)) { _feedback.Text = "Choose a local parent folder."; return; }
        // The folder name must be one plain path segment: empty, ".", "..", invalid file-name
        // characters and both slash kinds are refused, so "Team/Notes" or ".." can't reach outside
        // the chosen parent.
        if (childName.Length == 0 || childName == "." || childName == ".." || childName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || childName.Contains('/') || childName.Contains('\\'))
        { _feedback.Text = "Choose a simple name for the new project folder."; return; }
        if (pass.Length == 0) { _feedback.Text = "Enter the project copy's passphrase."; return; }
        var destination = Path.Combine(parent, childName);
        // The target may not already exist as either a folder or a file, so an existing project is
        // never overwritten.
        if (Directory.Exists(destination) || File.Exists(destination)) { _feedback.Text = "That folder already exists. Choose a new folder name."; return; }
        // In Snapshot mode no sync folder is passed, even if one was chosen earlier.
        var keepSynced = _mode.SelectedIndex == 1; var sync = keepSynced ? _syncFolder.Text : null;
        // When the sync text is null, Directory.Exists returns false, so Keep Synced without a
        // chosen folder stops here.
        if (keepSynced && !Directory.Exists(sync)) { _feedback.Text = "Choose a shared folder for Keep Synced."; return; }
        // Clearing the export preview flag means a newly imported project must be previewed again
        // before it can be exported.
        _hasPreview = false;
        await Run("Opening and checking your project copy…", token => _actions.Import(package, destination, pass, expectedOwner, expectedSnapshot, keepSynced, sync, token),
            "Project copy ready. Files and text are available offline; no source processing is needed.");
        // Clearing the passphrase also fires the TextChanged handler, which resets _inspected, so
        // a later import needs a fresh inspection.
        _importPass.Text = "";
    }

    /// <summary>
    /// Also refreshes the button states, because "Open project copy" is enabled only while an
    /// inspection is held.
    /// </summary>
    void ResetInspection() { _inspected = null; _importPreview.Text = "Preview this copy before opening it."; ToggleButtons(); }

    /// <summary>
    /// Both the file and the passphrase are needed, because Inspect has to unlock the copy to read
    /// its manifest.
    /// </summary>
    async Task InspectAsync()
    {
        var package = _package.Text ?? ""; var pass = _importPass.Text ?? "";
        if (!File.Exists(package) || pass.Length == 0) { _feedback.Text = "Choose a copy and enter its passphrase first."; return; }
        await Run("Checking the protected copy…", async token =>
        {
            // Stored at once, so the owner key used later by ImportAsync comes from this exact
            // preview.
            var preview = await _actions.Inspect(package, pass, token); _inspected = preview;
            // Grouping is only a display hint; comparison uses the untruncated key fingerprint hash from the portable manifest.
            var owner = string.Join(" ", Enumerable.Range(0, (preview.OwnerId.Length + 7) / 8).Select(i => preview.OwnerId.Substring(i * 8, Math.Min(8, preview.OwnerId.Length - i * 8))));
            _importPreview.Text = $"{preview.Name}\n{preview.FileCount:N0} files · {Size(preview.TotalBytes)}\nOwner fingerprint: {owner}\n" +
                "If this is your first copy from this owner, compare this fingerprint with the sender. This identifies the owner of the copy; it does not verify a signed-in account.\n" +
                $"Credentials, personal AI memory, and device connections are excluded.\n{preview.SearchReadiness}\n\n" +
                string.Join("\n", preview.ContentPaths.Take(8));
            // Invalid file-name characters and slashes are removed from the copy's name;
            // "Research/Notes" becomes "ResearchNotes" and is offered as "ResearchNotes Copy".
            var suggestedChildName = string.Concat(preview.Name.Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 && c != '/' && c != '\\')).Trim();
            // If nothing usable is left, or only "." or "..", the current folder name is kept.
            if (!string.IsNullOrWhiteSpace(suggestedChildName) && suggestedChildName != "." && suggestedChildName != "..")
                _copyName.Text = suggestedChildName + " Copy";
        }, "Copy checked. Review its owner fingerprint, then choose where to open it.");
    }

    CheckBox RevealPassphrases()
    {
        var show = new CheckBox { Content = "Show passphrase" };
        // A PasswordChar of '\0' turns off masking in Avalonia; the confirm box always copies the
        // main box's setting, so both are shown or both hidden.
        show.IsCheckedChanged += (_, _) => { _exportPass.PasswordChar = show.IsChecked == true ? '\0' : '●'; _exportConfirm.PasswordChar = _exportPass.PasswordChar; };
        return show;
    }

    /// <summary>
    /// The connection runs through Run, so its result or error appears in the feedback line and
    /// Refresh then shows the folder.
    /// </summary>
    async Task ConnectAsync()
    {
        var files = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Connect a shared folder", AllowMultiple = false });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } folder)
            await Run("Connecting your shared folder…", token => _actions.Connect(folder, token));
    }

    /// <summary>
    /// The filter offers all files besides the copy pattern, so a file with another extension can
    /// still be chosen.
    /// </summary>
    async Task ChoosePackage()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open encrypted project copy", AllowMultiple = false,
            FileTypeFilter = [new("Central Brain project copy") { Patterns = ["*.cbportable"] }, FilePickerFileTypes.All]
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path) _package.Text = path;
    }

    /// <summary>
    /// Writes the chosen local folder path into the given read-only box; a cancelled picker leaves
    /// the box unchanged.
    /// </summary>
    async Task ChooseFolder(TextBox target, string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } path) target.Text = path;
    }

    /// <summary>
    /// Allows one operation at a time; a call made while another is running returns at once without
    /// any message.
    /// </summary>
    async Task Run(string progress, Func<CancellationToken, Task> work, string success = "Done.")
    {
        if (_busy) return; _busy = true; _feedback.Text = progress;
        // Linked to _closed, so the work token is cancelled by Cancel, by the close handlers, or
        // by both.
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        ToggleButtons();
        // The success text is shown only when the work completes. Cancellation is caught before
        // the general handler, so it never appears as an error.
        try { await work(_operation.Token); _feedback.Text = success; }
        catch (OperationCanceledException) { _feedback.Text = "Cancelled. Your saved project remains available."; }
        catch (Exception error) { _feedback.Text = FriendlyError(error); }
        finally { _busy = false; _operation.Dispose(); _operation = null; Refresh(); ToggleButtons(); if (_closeRequested) Close(); }
    }

    /// <summary>
    /// Rebuilds the summary, people and activity views from the actions' current read. Any failure
    /// is reported in the feedback line instead of propagating out of the button or event that
    /// called it.
    /// </summary>
    void Refresh()
    {
        try
        {
            // Removes the per-row buttons made by the previous Refresh, so _buttons doesn't grow
            // with stale rows; this pass adds the new row buttons again through Action.
            if (_buttons.Count > _persistentButtonCount) _buttons.RemoveRange(_persistentButtonCount, _buttons.Count - _persistentButtonCount);
            // These three flags drive ToggleButtons; a null view means no project is open, and
            // every flag becomes false.
            var view = _actions.Read(); _hasProject = view is not null; _isOwner = view?.IsOwner == true; _canExport = view?.CanExport == true;
            if (view is null)
            {
                _name.Text = "Open a project copy"; _status.Text = "Choose a copy to get started.";
                _syncDetail.Text = "Open or select a project first."; _lastSync.Text = ""; _folder.Text = "";
                _people.Children.Clear(); _activity.Children.Clear(); ToggleButtons(); return;
            }
            _name.Text = view.Name; _status.Text = view.Status; _syncDetail.Text = view.Detail;
            _lastSync.Text = "Shared folder checked/updated: " + view.LastSync;
            _folder.Text = string.IsNullOrWhiteSpace(view.Folder) ? "Shared folder: not connected" : "Shared folder: " + view.Folder;
            _people.Children.Clear();
            if (view.People.Count == 0) _people.Children.Add(Label("No other people recorded for this project."));
            foreach (var person in view.People)
            {
                var row = Stack(Label(person.Name + " · " + person.Role, 16, true),
                    Label(person.Status + " · " + person.IdentityLabel));
                // Approval controls appear only for the owner, and only on non-owner rows still
                // awaiting approval. The role list starts on Contributor when the request was for
                // Contributor and on Viewer otherwise.
                if (view.IsOwner && person.Role != "Owner" && person.Status == "Awaiting owner approval")
                {
                    var role = new ComboBox { ItemsSource = new[] { "Viewer", "Contributor" }, SelectedIndex = person.Role == "Requested Contributor" ? 1 : 0, MinWidth = 160 };
                    row.Children.Add(role);
                    var bindName = new CheckBox { Content = "Approve this local profile name", IsChecked = false };
                    ToolTip.SetTip(bindName, "Your approval binds this label to the device. It does not verify a signed-in account.");
                    row.Children.Add(bindName);
                    // The click handler reads this row's role box and checkbox when clicked, so
                    // the owner's last choice is what gets approved.
                    row.Children.Add(Action("Approve " + person.Name, () => Run("Approving project access…", token => _actions.Approve(person.Id, role.SelectedIndex == 1 ? "Contributor" : "Viewer", bindName.IsChecked == true, token), "Done.")));
                }
                else if (view.IsOwner && person.Role != "Owner" && person.Status == "Owner-approved device")
                {
                    row.Children.Add(Action("Revoke " + person.Name, () => Run("Revoking future access…", token => _actions.Revoke(person.Id, token), "Done.")));
                }
                _people.Children.Add(Panel(row));
            }
            _activity.Children.Clear();
            if (view.Activity.Count == 0) _activity.Children.Add(Label("No collaboration activity recorded yet."));
            foreach (var item in view.Activity)
            {
                // The Share and Approve buttons are passed as null! when the item doesn't allow
                // them, and Stack skips null entries, so those rows just omit the buttons.
                var row = Stack(Label(item.Action, 16, true), Label(item.When + " · " + item.Approval), Label("Person: " + item.Person + " · Device: " + item.Machine),
                    Label("Assistant: " + item.Client + " · Model: " + item.Model + " · " + item.Trust));
                // A proposal detail may include a long diff. A compact bounded reader keeps Refresh
                // responsive and prevents a single shared note from disproportionately growing the window.
                if (!string.IsNullOrWhiteSpace(item.Detail)) row.Children.Add(new Expander
                {
                    Header = "Read the recorded note",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = Stack(
                        new ScrollViewer { MaxHeight = 280, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = Label(item.Detail) },
                        item.CanShare ? Action("Share this note", () => Run("Sharing your selected note…", token => _actions.ShareNote(item.Id, token), "A shared copy of this note was created. Your personal original stays private.")) : null!,
                        item.CanApprove ? Action("Approve decision", () => Run("Recording your explicit approval…", token => _actions.ApproveDecision(item.Id, token))) : null!)
                });
                _activity.Children.Add(Panel(row));
            }
            // Runs again after the rows are built, so the new row buttons get the right enabled
            // state at once.
            ToggleButtons();
        }
        catch (Exception error) { _feedback.Text = "Could not refresh this project: " + error.Message; }
    }

    /// <summary>
    /// Rules are keyed on the button label text, so renaming any of these labels silently changes
    /// which buttons are gated.
    /// </summary>
    void ToggleButtons()
    {
        foreach (var button in _buttons)
        {
            var label = button.Content?.ToString() ?? "";
            // "Publish document updates" is hidden from everyone but the owner; every other button
            // stays visible.
            button.IsVisible = label != "Publish document updates" || _isOwner;
            // Enabled only when not busy and each label's rule passes: Save needs an exportable
            // project, Open needs an inspection, and Request to join is off for the owner. With no
            // project open, only the listed labels stay enabled; "Sync now" is off, "Choose
            // project copy…" is on.
            button.IsEnabled = !_busy && (label != "Save project copy…" || _canExport) && (label != "Open project copy" || _inspected is not null) && (label != "Request to join" || !_isOwner) && (_hasProject || label is "Choose project copy…" or "Preview project copy" or "Choose local parent folder…" or "Choose shared folder…" or "Open project copy" or "Refresh activity" or "Save local profile name");
        }
        // Overrides what the loop set for Cancel: it is shown and usable only while an operation
        // runs.
        if (_cancel is not null) { _cancel.IsVisible = _busy; _cancel.IsEnabled = _busy; }
    }

    /// <summary>
    /// Every button is registered in _buttons. Errors thrown outside Run, such as from a file
    /// picker, are caught here and shown instead of escaping the click handler.
    /// </summary>
    Button Action(string text, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = text, Padding = new(16, 11), HorizontalAlignment = HorizontalAlignment.Left, Background = Solid(primary ? "#9F3C75" : "#202733"), Foreground = Brushes.White, CornerRadius = new(8) };
        button.Click += async (_, _) => { try { await action(); } catch (Exception error) { _feedback.Text = FriendlyError(error); } };
        _buttons.Add(button); return button;
    }

    /// <summary>
    /// A CryptographicException is shown as a passphrase or incomplete-copy message; any other
    /// error shows its own message text.
    /// </summary>
    static string FriendlyError(Exception error) => error is CryptographicException
        ? "Could not unlock this copy. Check the passphrase and ask its owner for a complete copy."
        : error.Message;

    static TextBox Input(string hint) => new() { PlaceholderText = hint, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 38 };
    static TextBox Password(string hint) => new() { PlaceholderText = hint, PasswordChar = '●', HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 38 };
    static TextBlock Label(string text, double size = 14, bool bold = false) => new() { Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Foreground = Solid(bold ? "#F5F0F5" : "#B8C3D3"), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Null entries are skipped, so callers can pass null for optional controls.
    /// </summary>
    static StackPanel Stack(params Control?[] controls)
    {
        var panel = new StackPanel { Spacing = 12 };
        foreach (var control in controls) if (control is not null) panel.Children.Add(control);
        return panel;
    }
    static Border Panel(Control child) => new() { Child = child, Background = Solid("#141B26"), BorderBrush = Solid("#2B3749"), BorderThickness = new(1), CornerRadius = new(12), Padding = new(20) };
    /// <summary>
    /// Title and subtitle come first, then the given controls in order, all inside the shared
    /// bordered panel.
    /// </summary>
    static Border Card(string title, string subtitle, params Control[] controls)
    {
        var stack = Stack(Label(title, 19, true), Label(subtitle));
        foreach (var control in controls) stack.Children.Add(control);
        return Panel(stack);
    }
    static ScrollViewer Page(Control child) => new() { Content = child, Margin = new Thickness(0, 16, 0, 0), VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    static IBrush Solid(string color) => new SolidColorBrush(Color.Parse(color));
    /// <summary>
    /// Below 1,048,576 bytes the size is shown in KB, above it in MB: 512000 gives "500.0 KB" and
    /// 5242880 gives "5.0 MB".
    /// </summary>
    static string Size(long bytes) => bytes < 1048576 ? $"{bytes / 1024.0:N1} KB" : $"{bytes / 1048576.0:N1} MB";
}
