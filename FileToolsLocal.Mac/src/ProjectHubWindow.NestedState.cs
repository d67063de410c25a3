using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

// The fields the nested screen states read, and the few members they call that had no body.
public sealed partial class ProjectHubWindow
{
    private const string AccessChangeTitle = "Review device access";
    private const string AccessChangeMessage = "Project access for this computer is changing";
    private const string AccessChangeBody = "Saving signs out this computer's existing connections. Work it is doing for the projects that lose access stops at its next step. Your original files are never changed or deleted by this.";

    /// <summary>The signature of the device access panel last rendered by the device rows.</summary>
    private string observedState = "";

    /// <summary>
    /// Shows an acknowledgement sheet: heading, body and one confirming button. The callback runs
    /// only when that button is pressed; closing the sheet changes nothing.
    /// </summary>
    private void ShowAcknowledgement(string message, string title, string confirmText, string body, EventHandler<Avalonia.Interactivity.RoutedEventArgs> confirmed)
    {
        var window = new Window
        {
            Title = title,
            Width = 620,
            Height = 420,
            MinWidth = 480,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013")
        };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = message, FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Avalonia.Media.Brushes.White, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("#D7DEE6") });
        panel.Children.Add(Row(Button("Cancel", (_, _) => window.Close()), PrimaryButton(confirmText, (sender, e) => { window.Close(); confirmed(sender, e); })));
        window.Content = Scroll(panel);
        window.Show(this);
    }

    /// <summary>
    /// The same signature DevicePanelState builds: trusted identities, known peers and grant
    /// epochs, each sorted by device id. Any pairing or grant change gives another string.
    /// </summary>
    private string BuildDeviceAccessPanelState()
    {
        var settings = _lanSharing.Store.Load();
        return string.Join("|", settings.TrustedDevices.OrderBy(d => d.DeviceId).Select(d => d.DeviceId + ":" + d.PairedAtUtc.Ticks + ":" + d.ProjectAccessPending + ":" + d.CertificateSha256 + ":" + d.KeyAlgorithm + ":" + d.PublicKeyBase64))
            + ";" + string.Join("|", settings.KnownPeers.OrderBy(d => d.DeviceId).Select(d => d.DeviceId))
            + ";" + string.Join("|", _lanSharing.DevicePolicies.ListGrants().OrderBy(g => g.DeviceId).Select(g => g.DeviceId + ":" + g.Epoch));
    }

    /// <summary>Opens the access editor of one device in its own window, with that device expanded.</summary>
    private void OpenDevicePolicySheet(string deviceId)
    {
        _focusedAccessDeviceId = deviceId;
        var window = new Window
        {
            Title = "Manage library access",
            Width = 760,
            Height = 640,
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013"),
            Content = Scroll(BuildDevicePanel())
        };
        window.Show(this);
    }

    /// <summary>Runs one operation of a project while holding that project's work lease.</summary>
    private static async System.Threading.Tasks.Task RunProjectOperationAsync(FenviTiaProject project, CancellationToken token, Func<System.Threading.Tasks.Task> operation)
    {
        using var lease = await FenviTiaProjectWorkLock.AcquireAsync(project, token);
        token.ThrowIfCancellationRequested();
        await operation();
    }

    /// <summary>Shared by the paired and known device rows of one device list.</summary>
    private sealed class DeviceRowsContext
    {
        public ProjectHubWindow window;
        public FenviTiaProject[] owned;
    }

    private sealed partial class DevicePanelState
    {
        public ProjectHubWindow hub;
        public ApplicationBackgroundHost host;
        public StackPanel content;
        public StackPanel devices;
        public TextBlock feedback;
        public string observedState = "";
        public bool attached;
        public DispatcherTimer timer;
        public StackPanel invitationPanel;
        public LanInvitation? invitation;
        public bool creatingInvitation;
        public SelectableTextBlock pairingCode;
        public SelectableTextBlock quickCode;
        public TextBlock quickExpiry;
        public DateTime? quickExpiresUtc;
        public ComboBox preferred;
        public LanKnownPeer[] peers;
    }

    private sealed partial class FleetPageState
    {
        public ProjectHubWindow hub;
        public ApplicationBackgroundHost host;
        public LanKnownPeer[] peers;
        public FenviTiaProject[] owned;
        public ComboBox projects;
        public StackPanel localWorker;
        public StackPanel liveWorkers;
        public StackPanel queue;
        public TextBlock status;
        public DispatcherTimer timer;
        public CancellationTokenSource? refreshCancellation;
        public bool attached;
        public bool loading;
    }

    private sealed partial class LivingInventoryCard
    {
        public LivingInventoryExportRunner? runner;
        public FenviTiaProject project;
        public ProjectHubWindow owner;
        public TextBlock status;
        public SelectableTextBlock location;
        public Button toggle;
        public Button open;
        public TextBlock feedback;
        public bool attached;

        /// <summary>Shows the live target of this project: state, last update, path and the buttons that apply.</summary>
        internal void Render()
        {
            var target = runner?.GetTargetForScope(project.ProjectId, true);
            if (runner is null || !string.IsNullOrWhiteSpace(runner.ConfigurationError))
            {
                status.Text = "Live inventory unavailable";
                location.Text = runner?.ConfigurationError ?? "Start Central Brain normally to manage live inventory.";
                toggle.IsEnabled = false;
                open.IsEnabled = false;
                return;
            }
            var live = target is not null && target.Enabled && !target.IsRemoved;
            status.Text = target is null ? "Live inventory · preparing automatic CSV" : live ? "Live inventory · updates on" : "Inventory snapshot · updates stopped";
            location.Text = target?.Path ?? (string.IsNullOrWhiteSpace(runner.DefaultTargetError) ? "An automatic location will appear after background inventory discovery." : runner.DefaultTargetError);
            if (target is not null)
            {
                status.Text += "\nLast update: " + (target.LastUpdatedUtc?.ToLocalTime().ToString("g") ?? "Not written yet");
                if (!string.IsNullOrWhiteSpace(target.LastError))
                    status.Text += "\nNeeds attention: " + target.LastError;
            }
            toggle.Content = live ? "Stop live updates · keep snapshot" : "Resume live updates";
            toggle.IsEnabled = target is not null;
            open.IsEnabled = target is not null && File.Exists(target.Path);
        }
    }

    private sealed partial class PeerSharing
    {
        /// <summary>All projects also covers projects created later; unticking it keeps only the ticked projects.</summary>
        internal void AllProjectsChanged(LanKnownPeer peer, LanTrustedDevice device, CheckBox future)
            => SaveGrant(peer, device, grant =>
            {
                grant.AllOwnedProjects = future.IsChecked == true;
                if (grant.AllOwnedProjects) grant.DataAccess = grant.Enabled = true;
            }, future.IsChecked == true ? "All your projects, including new ones, are shared with " + peer.DeviceName + "." : "Only the ticked projects stay shared with " + peer.DeviceName + ".");

        internal void ProcessingChanged(LanKnownPeer peer, LanTrustedDevice device, CheckBox process)
            => SaveGrant(peer, device, grant =>
            {
                grant.AllowProcessing = process.IsChecked == true;
                if (grant.AllowProcessing) grant.Enabled = true;
            }, process.IsChecked == true ? peer.DeviceName + " may process the shared projects." : "Processing by " + peer.DeviceName + " is off.");

        /// <summary>
        /// Ticking shares the project; unticking stops access. Under All my projects an unticked
        /// project becomes an exclusion instead.
        /// </summary>
        internal void ProjectChanged(LanKnownPeer peer, LanTrustedDevice device, FenviTiaProject project, CheckBox check)
            => SaveGrant(peer, device, grant =>
            {
                var share = check.IsChecked == true;
                grant.IncludedProjectIds.RemoveAll(id => id == project.ProjectId);
                grant.ExcludedProjectIds.RemoveAll(id => id == project.ProjectId);
                if (share)
                {
                    if (!grant.AllOwnedProjects) grant.IncludedProjectIds.Add(project.ProjectId);
                    grant.DataAccess = grant.Enabled = true;
                }
                else if (grant.AllOwnedProjects)
                    grant.ExcludedProjectIds.Add(project.ProjectId);
            }, check.IsChecked == true ? project.Name + " is shared with " + peer.DeviceName + "." : project.Name + " is no longer shared with " + peer.DeviceName + ".");

        /// <summary>
        /// Starts from the saved grant when it still belongs to this pairing, else from nothing,
        /// and saves against the epoch read so a concurrent change is refused. After a failure the
        /// boxes are read again from the store.
        /// </summary>
        private void SaveGrant(LanKnownPeer peer, LanTrustedDevice device, Action<DeviceAccessGrant> change, string done)
        {
            try
            {
                var saved = host.DevicePolicies.GetGrant(peer.DeviceId);
                var matches = saved != null && saved.PairedAtUtc == device.PairedAtUtc && saved.CertificateSha256 == device.CertificateSha256 && (saved.PublicKeyBase64 ?? "") == (device.PublicKeyBase64 ?? "") && saved.KeyAlgorithm == device.KeyAlgorithm;
                var grant = matches ? saved! : new DeviceAccessGrant();
                change(grant);
                host.DevicePolicies.SaveGrant(peer.DeviceId, grant, saved?.Epoch ?? "", device.PairedAtUtc);
                feedback.Text = done;
            }
            catch (Exception ex)
            {
                feedback.Text = "Sharing was not changed: " + ex.Message;
                RefreshPeers();
            }
        }
    }
}
