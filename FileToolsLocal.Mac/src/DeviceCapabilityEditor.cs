/*
 * Edits one paired computer's access grant and saves it through the coordinator's device policies.
 * The constructor reads the saved grant and the locally owned shared projects, then sets every
 * check box from them. Save turns the boxes back into a DeviceAccessGrant and sends the epoch of
 * the grant last read. Revoke turns access off and reads the grant again. In both cases _saved is
 * replaced, so the next save carries a current epoch, and Saved is raised only after a store call
 * has gone through.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>
/// Edits what one paired computer may do with this computer's projects: library access,
/// processing, shared memory, and which owned projects (or all, with exceptions). Saving stores a
/// grant against the epoch that was read, so a change made elsewhere meanwhile is refused.
/// </summary>
internal sealed class DeviceCapabilityEditor : UserControl
{
    private readonly LanSharingCoordinator _coordinator;
    private readonly LanKnownPeer _peer;
    private readonly CheckBox _data = new() { Content = "Library access · read and search project files" };
    private readonly CheckBox _process = new() { Content = "Request processing on this computer" };
    private readonly CheckBox _memoryRead = new() { Content = "Read shared project memory" };
    private readonly CheckBox _memoryContribute = new() { Content = "Add to shared project memory" };
    private readonly CheckBox _all = new() { Content = "All my projects, including new ones" };
    /// <summary>
    /// Each project id is paired with its box, in name order. Save turns these into the included or
    /// excluded list.
    /// </summary>
    private readonly List<(string ProjectId, CheckBox Input)> _projects = [];
    private readonly TextBlock _feedback = Text("");
    /// <summary>
    /// Holds the last grant read or returned by the store. Its Epoch goes with the next save. It
    /// stays null when no grant exists or the read failed.
    /// </summary>
    private DeviceAccessGrant? _saved;

    /// <summary>Runs after a save or revoke succeeded.</summary>
    public Action? Saved { get; set; }

    public DeviceCapabilityEditor(LanSharingCoordinator coordinator, LanKnownPeer peer)
    {
        _coordinator = coordinator;
        _peer = peer;
        var choices = new StackPanel { Spacing = 6 };
        try
        {
            // If this read or the project listing throws, the catch keeps whatever was built so
            // far and shows the error. Boxes not reached stay cleared.
            _saved = coordinator.DevicePolicies.GetGrant(peer.DeviceId);
            foreach (var project in coordinator.GetSharedProjects().Where(p => p.IsLocallyOwned).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Under All a project counts unless excluded; otherwise only when listed.
                var included = _saved != null && (_saved.AllOwnedProjects ? !_saved.ExcludedProjectIds.Contains(project.ProjectId) : _saved.IncludedProjectIds.Contains(project.ProjectId));
                var box = new CheckBox { Content = project.Name, IsChecked = included };
                _projects.Add((project.ProjectId, box));
                choices.Children.Add(box);
            }
        }
        catch (Exception ex)
        {
            _feedback.Text = "Access could not be read: " + ex.Message;
        }
        // This also appears when reading failed.
        if (_projects.Count == 0) choices.Children.Add(Text("No locally owned projects yet. All my projects can cover projects you create later."));
        // Capabilities show as ticked only while the grant is enabled. The All box and the project
        // boxes follow the saved scope even when it is disabled.
        var enabled = _saved?.Enabled == true;
        _data.IsChecked = enabled && _saved!.DataAccess;
        _process.IsChecked = enabled && _saved!.AllowProcessing;
        _memoryRead.IsChecked = enabled && _saved!.MemoryRead;
        _memoryContribute.IsChecked = enabled && _saved!.MemoryContribute;
        _all.IsChecked = _saved?.AllOwnedProjects == true;
        // The picker starts open when projects are chosen one by one. It starts collapsed under
        // All, where it lists only exceptions.
        var picker = new Expander { Header = _all.IsChecked == true ? "Project exceptions" : "Choose projects", IsExpanded = _all.IsChecked != true, Content = choices };
        _all.IsCheckedChanged += (_, _) =>
        {
            // Ticking All ticks every project; a box cleared afterwards becomes an exception.
            if (_all.IsChecked == true) foreach (var project in _projects) project.Input.IsChecked = true;
            picker.Header = _all.IsChecked == true ? "Project exceptions" : "Choose projects";
        };
        var save = new Button { Content = "Save access", MinHeight = 34 };
        save.Click += (_, _) => Save();
        var revoke = new Button { Content = "Turn off all access", MinHeight = 34 };
        revoke.Click += (_, _) => Revoke();
        Content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = peer.DeviceName, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                _data, _all, picker,
                new Expander { Header = "Optional · processing and shared memory", Content = new StackPanel { Spacing = 6, Children = { _process, _memoryRead, _memoryContribute } } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { save, revoke } },
                _feedback
            }
        };
    }

    private void Save()
    {
        try
        {
            // With no capability ticked, the grant is saved with Enabled off but its scope kept.
            var enabled = _data.IsChecked == true || _process.IsChecked == true || _memoryRead.IsChecked == true || _memoryContribute.IsChecked == true;
            // Access with no project scope would save an empty grant.
            if (enabled && _all.IsChecked != true && !_projects.Any(p => p.Input.IsChecked == true))
            {
                _feedback.Text = "Choose at least one project, or select All my projects, before saving access.";
                return;
            }
            // Under All, cleared boxes become exclusions; for example, projects A, B and C with B
            // cleared save Excluded [B]. Otherwise the ticked boxes become Included.
            var all = _all.IsChecked == true;
            // _saved becomes the grant returned by the store. A failed save leaves _saved
            // unchanged, so a retry sends the same epoch.
            _saved = _coordinator.DevicePolicies.SaveGrant(_peer.DeviceId, new DeviceAccessGrant
            {
                Enabled = enabled,
                DataAccess = _data.IsChecked == true,
                AllowProcessing = _process.IsChecked == true,
                MemoryRead = _memoryRead.IsChecked == true,
                MemoryContribute = _memoryContribute.IsChecked == true,
                AllOwnedProjects = all,
                IncludedProjectIds = all ? [] : _projects.Where(p => p.Input.IsChecked == true).Select(p => p.ProjectId).ToList(),
                ExcludedProjectIds = all ? _projects.Where(p => p.Input.IsChecked != true).Select(p => p.ProjectId).ToList() : []
            }, _saved?.Epoch ?? "");
            _feedback.Text = "Access saved. Existing connections of this computer are signed out.";
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            _feedback.Text = "Access was not saved: " + ex.Message;
        }
    }

    private void Revoke()
    {
        try
        {
            _coordinator.DevicePolicies.Revoke(_peer.DeviceId);
            // Reading again after revoking gives _saved the store's new epoch for the next save.
            _saved = _coordinator.DevicePolicies.GetGrant(_peer.DeviceId);
            // Project choices stay, so access can be granted again without picking them anew.
            _data.IsChecked = _process.IsChecked = _memoryRead.IsChecked = _memoryContribute.IsChecked = false;
            _feedback.Text = "All project access is off. The computer stays paired.";
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            _feedback.Text = "Could not revoke access: " + ex.Message;
        }
    }

    private static TextBlock Text(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#AEB8C2")) };
}
