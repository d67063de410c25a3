/*
 * Runs project work for the hub window and supplies the dialogs, status line, progress bar and
 * error banner around that work. RunWithProjectAsync is the entry point. It refuses a second run,
 * waits for a per-project work lock and saves the UI settings. It then calls the caller's action
 * with a progress reporter and a cancellation token, reports the outcome, and resets the shared
 * busy state in its finally block. Progress flows through UpdateProgress into SetStatus and
 * ReportProjectActivity, which forwards snapshots to the background host. The confirmation and
 * notice windows complete a TaskCompletionSource when a button is pressed or the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FileToolsLocal.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Mac
{
    public sealed partial class ProjectHubWindow : Window
    {
        /// <summary>
        /// Returns true only when the action finished without an exception. It returns false when a
        /// run is already active, no project is selected, settings fail to save, the run is
        /// cancelled or any error is caught.
        /// </summary>
        private async Task<bool> RunWithProjectAsync(Func<FenviTiaProject, IProgress<FileToolsProgress>, CancellationToken, Task> action, bool requiresProjectLock = true)
        {
            // The flag is set before the first await, so a second call from the UI thread during a
            // run is rejected here.
            if (_isBusy)
            {
                AppendLog("A project run is already active. Wait for it to finish or press Cancel.");
                return false;
            }

            if (_currentProject == null)
            {
                AppendLog("No project selected.");
                return false;
            }
            // Captured before the lock wait so the check after the wait can detect that the user
            // switched projects meanwhile.
            var requestedProject = _currentProject;

            _isBusy = true;
            // A fresh id per run makes every activity snapshot from this run update the same entry
            // in the background host.
            _foregroundActivityId = Guid.NewGuid().ToString("N");
            HideErrorBanner();
            _cancellation = new CancellationTokenSource();
            UpdateCancelButtonState();
            // Progress<T> posts callbacks to the synchronization context captured at construction,
            // so UpdateProgress touches controls from the context this method started on.
            var progress = new Progress<FileToolsProgress>(UpdateProgress);
            SetBusyStatus("Starting project work");
            IDisposable? projectLock = null;
            var completed = false;
            try
            {
                projectLock = await AcquireProjectLockAsync(requestedProject, _cancellation.Token);
                // Compared by ProjectId; a null current project also counts as a change, and the
                // exception is reported through the general catch with the error banner.
                if (_currentProject?.ProjectId != requestedProject.ProjectId)
                {
                    throw new InvalidOperationException("The selected project changed while waiting. Start the action again for the intended project.");
                }

                // These flags are raised only once the lock is held and are always cleared in
                // finally.
                _projectMutationLeaseHeld = true;
                _projectRunSettingsSaved = false;
                // Returning here still runs finally, so the lock and token source are released.
                if (!SaveCurrentProjectFromUi())
                {
                    SetStatus("Settings need attention", 0);
                    ReportProjectActivity("Settings need attention", ActivityState.Warning);
                    return false;
                }
                // Read after saving, so the action receives whatever _currentProject holds once
                // the UI settings are written.
                var runProject = _currentProject;

                await action(runProject, progress, _cancellation.Token);

                SetStatus("Ready", 0);
                var protectionSummary = "";
                var needsReview = 0;
                // Protection status is computed only for redaction-enabled projects. A failure
                // while listing files degrades to a hint instead of failing a run that already
                // succeeded.
                if (runProject.Redaction?.Enabled == true)
                {
                    try
                    {
                        var protectionFiles = _workflow.ListProjectFiles(runProject);
                        protectionSummary = RedactionStatusPresentation.ProjectSummary(runProject, protectionFiles);
                        needsReview = RedactionStatusPresentation.CountNeedsReview(runProject, protectionFiles);
                    }
                    catch
                    {
                        protectionSummary = "Open the project to refresh protection status.";
                    }
                }
                // Any count of possible sensitive matches turns the completion into a warning that
                // names the count.
                ReportProjectActivity(
                    needsReview > 0 ? $"Work complete · {needsReview} possible sensitive matches to review" : "Project work complete",
                    needsReview > 0 ? ActivityState.Warning : ActivityState.Complete,
                    protectionSummary);
                // Keep the shared in-memory project and controls aligned after a completed run.
                if (_route == HubRoute.Project && _currentProject?.ProjectId == requestedProject.ProjectId)
                {
                    LoadProjectIntoUi(runProject);
                    ResetNavigationDirtyState();
                }
                // Set last, so an exception anywhere above leaves the result false.
                completed = true;
            }
            catch (OperationCanceledException)
            {
                // This catch must stay before the general one because OperationCanceledException
                // derives from Exception. Cancellation is logged without raising the error banner.
                AppendLog("Canceled.");
                SetStatus("Canceled", 0);
                ReportProjectActivity("Project work cancelled", ActivityState.Warning);
            }
            catch (Exception ex)
            {
                AppSupportLog.Error("Workflow failed.", ex);
                AppendLog("Error: " + ex.Message);
                SetStatus("Error", 0);
                ShowErrorBanner(ex.Message, "Project work failed");
                ReportProjectActivity("Project work needs attention", ActivityState.Failed, ex.Message);
            }
            finally
            {
                // Cleanup order matters: the activity and lease flags are cleared before the lock
                // is released, and _isBusy drops only after the token source is gone, so a new run
                // never sees stale state.
                _backgroundHost?.ClearForegroundActivity();
                _projectRunSettingsSaved = false;
                _projectMutationLeaseHeld = false;
                projectLock?.Dispose();
                _cancellation.Dispose();
                _cancellation = null;
                _isBusy = false;
                // If the user navigated away from the project during the run, leaving the project
                // is deferred until now.
                if (_route != HubRoute.Project) ExitActiveProject();
                _scheduleSkipLogged = false;
                _scheduledRunProjectId = null;
                UpdateCancelButtonState();
                // Posting the close lets this method finish its cleanup before the window starts
                // closing.
                if (_closeAfterProjectWork)
                    Dispatcher.UIThread.Post(Close);
            }
            return completed;
        }

        private async Task<IDisposable> AcquireProjectLockAsync(FenviTiaProject project, CancellationToken cancellationToken)
        {
            // The status is shown before the wait because acquiring the lock can block while
            // indexing is in progress.
            SetBusyStatus(BuildIndexWaitStatus(project));
            return await FenviTiaProjectWorkLock.AcquireAsync(project, cancellationToken, _workLeaseRoot);
        }

        /// <summary>
        /// Builds the wait message from the index coordinator's counts. For example, 3 pending and
        /// 1 failed gives "… — 3 file(s) pending, 1 failed…". Any exception falls back to the
        /// generic text.
        /// </summary>
        private string BuildIndexWaitStatus(FenviTiaProject project)
        {
            try
            {
                var status = _indexCoordinator.GetStatus(project);
                return "Waiting for automatic indexing to finish — " + status.PendingChanges.ToString(System.Globalization.CultureInfo.InvariantCulture) + " file(s) pending, " + status.FailedChanges.ToString(System.Globalization.CultureInfo.InvariantCulture) + " failed…";
            }
            catch
            {
                return "Waiting for automatic indexing to finish…";
            }
        }

        private void UpdateCancelButtonState()
        {
            // The cancel button is visible and enabled only while a run is active.
            _cancelButton.IsEnabled = _isBusy;
            _cancelButton.IsVisible = _isBusy;
        }

        /// <summary>
        /// Retrieval tags come from the current project's publish metadata. The tag text box is
        /// parsed only when there is no project or that metadata is null.
        /// </summary>
        private PublishRequest BuildPublishRequest()
        {
            var request = new PublishRequest
            {
                LocalJsonl = _targetLocal.IsChecked == true,
                Pinecone = _targetPinecone.IsChecked == true,
                PostgresPgVector = _targetPgVector.IsChecked == true,
                PostgresJsonb = _targetPgJsonb.IsChecked == true,
                RedisStructured = _targetRedis.IsChecked == true,
                RetrievalTags = _currentProject?.Publish.RetrievalMetadata ?? ParseFriendlyMetadataLines(_tagText.Text ?? "")
            };
            return request;
        }

        /// <summary>
        /// These checks only log warnings and do not stop publishing; a secret counts as missing
        /// when its configured name is absent from the dictionary.
        /// </summary>
        private void AppendPublishSetupWarnings(FenviTiaProject project, Dictionary<string, string> secrets)
        {
            if (project.Publish.PineconeEnabled)
            {
                if (!secrets.ContainsKey(project.Publish.PineconeApiKeySecretName)) AppendLog("Pinecone setup warning: API key is missing.");
                // Any dimension other than 384 triggers a reminder to match the Pinecone index,
                // not an error.
                if (project.Embedding.Dimensions != 384)
                    AppendLog("Embedding warning: current embedding dimensions are " + project.Embedding.Dimensions.ToString(System.Globalization.CultureInfo.InvariantCulture) + "; make sure your Pinecone index matches.");
            }

            if (project.Publish.RedisStructuredEnabled)
            {
                // The Redis mode is compared case-insensitively. "Upstash REST" needs both a URL
                // secret and a token secret, and any other mode needs the connection-string
                // secret.
                if (string.Equals(project.Publish.RedisMode, "Upstash REST", StringComparison.OrdinalIgnoreCase) &&
                    (!secrets.ContainsKey(project.Publish.RedisRestUrlSecretName) || !secrets.ContainsKey(project.Publish.RedisRestTokenSecretName)))
                    AppendLog("Redis setup warning: Upstash REST URL or token is missing.");
                else if (!string.Equals(project.Publish.RedisMode, "Upstash REST", StringComparison.OrdinalIgnoreCase) &&
                         !secrets.ContainsKey(project.Publish.RedisConnectionSecretName))
                    AppendLog("Redis setup warning: Redis connection string is missing.");
            }
        }
        /// <summary>
        /// A blank key is ignored, and a blank value leaves any existing entry untouched. Stored
        /// values are trimmed.
        /// </summary>
        private static void SetSecretIfPresent(Dictionary<string, string> secrets, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            if (!string.IsNullOrWhiteSpace(value)) secrets[key] = value.Trim();
        }

        /// <summary>
        /// Writes one line per target with its status and record count, followed by indented output
        /// and error lines when present.
        /// </summary>
        private static string BuildPublishLog(PublishManifest manifest)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Publish complete.");
            foreach (var target in manifest.Targets)
            {
                builder.AppendLine("- " + target.Target + ": " + target.Status + " (" + target.Records.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                if (!string.IsNullOrWhiteSpace(target.Output)) builder.AppendLine("  " + target.Output);
                if (!string.IsNullOrWhiteSpace(target.Error)) builder.AppendLine("  Error: " + target.Error);
            }
            return builder.ToString();
        }

        private static string BuildPublishTargetTestLog(IReadOnlyCollection<PublishTargetTestResult> results)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Publish target test results");
            foreach (var result in results)
            {
                builder.AppendLine("- " + result.Target + ": " + result.Status + " - " + result.Message);
                if (!string.IsNullOrWhiteSpace(result.Detail)) builder.AppendLine("  " + result.Detail);
            }

            // Status matching is case-insensitive. Any Failed result takes precedence over
            // warnings in the closing verdict.
            var failed = results.Any(result => string.Equals(result.Status, "Failed", StringComparison.OrdinalIgnoreCase));
            var warnings = results.Any(result => string.Equals(result.Status, "Warning", StringComparison.OrdinalIgnoreCase));
            builder.AppendLine();
            builder.AppendLine(failed ? "Fix failed targets before publishing." : warnings ? "Targets are reachable, but one or more setup steps should be completed before publishing." : "All enabled publish targets are ready.");
            // TrimEnd drops the trailing newline from the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Summarizes the total, a count per status ordered by status key, and OCR counts. For
        /// example, two files of status A and one of status B, one with OCR Completed, gives
        /// "Files: 3 | A: 2 | B: 1 | OCR completed: 1 | OCR unavailable: 0".
        /// </summary>
        private static string BuildFileSummary(IReadOnlyCollection<ProjectFileState> states)
        {
            if (states.Count == 0) return "No supported files found.";
            var groups = states
                .GroupBy(file => file.Status)
                .OrderBy(group => group.Key)
                .Select(group => group.Key + ": " + group.Count().ToString(System.Globalization.CultureInfo.InvariantCulture));
            var completed = states.Count(file => string.Equals(file.OcrStatus, "Completed", StringComparison.OrdinalIgnoreCase));
            var unavailable = states.Count(file => string.Equals(file.OcrStatus, "Unavailable", StringComparison.OrdinalIgnoreCase));
            // The OCR section is appended only when at least one file's OCR completed or was
            // unavailable.
            var ocrText = completed > 0 || unavailable > 0
                ? " | OCR completed: " + completed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                  + " | OCR unavailable: " + unavailable.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "";
            return "Files: " + states.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " | " + string.Join(" | ", groups) + ocrText;
        }

        private static string PrettyJson(string json)
        {
            // Blank input yields an empty object. Text that is not valid JSON makes JToken.Parse
            // throw to the caller.
            if (string.IsNullOrWhiteSpace(json)) return "{}";
            return JToken.Parse(json).ToString(Formatting.Indented);
        }

        /// <summary>
        /// Returns false when the prompted project is still current, matched by reference or by
        /// ordinal ProjectId. A null on either side counts as changed, which is logged.
        /// </summary>
        private bool ProjectChangedWhileConfirming(FenviTiaProject? promptedProject)
        {
            if (promptedProject != null && _currentProject != null
                && (ReferenceEquals(_currentProject, promptedProject)
                || string.Equals(_currentProject.ProjectId, promptedProject.ProjectId, StringComparison.Ordinal)))
                return false;
            AppendLog("The selected project changed while the confirmation was open; nothing was done.");
            return true;
        }

        /// <summary>
        /// Shows an owned window whose only affirmative button is labelled Remove. The result is
        /// true only when that button is pressed.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            var window = new Window
            {
                Title = title,
                Width = 520,
                Height = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush("#0E1013")
            };
            var panel = new StackPanel { Margin = new Thickness(18), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White });
            panel.Children.Add(Row(Button("Cancel", (_, _) => { tcs.TrySetResult(false); window.Close(); }), Button("Remove", (_, _) => { tcs.TrySetResult(true); window.Close(); })));
            window.Content = Scroll(panel);
            // TrySetResult lets the first outcome win, so the Closed event fired by window.Close
            // after a button click does not overwrite a true result.
            window.Closed += delegate { tcs.TrySetResult(false); };
            window.Show(this);
            return await tcs.Task;
        }

        /// <summary>
        /// Same completion pattern as ConfirmAsync, with a heading and a caller-supplied label for
        /// the proceed button.
        /// </summary>
        private async Task<bool> ConfirmProceedAsync(string title, string message, string proceedText)
        {
            var tcs = new TaskCompletionSource<bool>();
            var window = new Window
            {
                Title = title,
                Width = 640,
                Height = 360,
                MinWidth = 540,
                MinHeight = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush("#0E1013")
            };
            var panel = new StackPanel { Margin = new Thickness(18), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") });
            panel.Children.Add(Row(Button("Cancel", (_, _) => { tcs.TrySetResult(false); window.Close(); }), Button(proceedText, (_, _) => { tcs.TrySetResult(true); window.Close(); })));
            window.Content = Scroll(panel);
            window.Closed += delegate { tcs.TrySetResult(false); };
            window.Show(this);
            return await tcs.Task;
        }

        /// <summary>
        /// Completes when OK is pressed or the window is closed another way; both paths set the
        /// same result.
        /// </summary>
        private async Task ShowNoticeAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            var window = new Window
            {
                Title = title,
                Width = 680,
                Height = 420,
                MinWidth = 560,
                MinHeight = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush("#0E1013")
            };
            var panel = new StackPanel { Margin = new Thickness(18), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") });
            panel.Children.Add(Row(Button("OK", (_, _) => { tcs.TrySetResult(true); window.Close(); })));
            window.Content = Scroll(panel);
            window.Closed += delegate { tcs.TrySetResult(true); };
            window.Show(this);
            await tcs.Task;
        }

        private async Task PickFolderIntoAsync(TextBox target, string title = "Choose folder", bool append = false)
        {
            var dialogOptions = new FolderPickerOpenOptions { AllowMultiple = false, Title = title };
            var folders = await StorageProvider.OpenFolderPickerAsync(dialogOptions);
            // TryGetLocalPath can return null for storage that is not on the local file system; in
            // that case, as on a cancelled picker, the box is left unchanged.
            var path = folders.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!append)
                {
                    target.Text = path;
                }
                else
                {
                    // In append mode the box is rewritten one folder per line. This also trims,
                    // removes blank lines from and deduplicates the existing entries.
                    var existing = ParseSourceFolderLines(target.Text);
                    if (!existing.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        existing.Add(path);
                    }
                    target.Text = string.Join(Environment.NewLine, existing);
                }
            }
        }

        /// <summary>
        /// Splitting on both CR and LF handles Windows and Unix line endings. Entries are trimmed,
        /// blanks dropped and duplicates removed case-insensitively, keeping the first occurrence.
        /// </summary>
        private static List<string> ParseSourceFolderLines(string? value)
        {
            return (value ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(folder => folder.Trim())
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void UpdateProgress(FileToolsProgress progress)
        {
            // A zero total gives 0 percent instead of dividing by zero, and the clamp covers
            // Current exceeding Total. For example, 3 of 8 is 37.5, which Math.Round's default
            // to-even rounding makes 38.
            var percent = progress.Total > 0 ? Math.Clamp((int)Math.Round((double)progress.Current / progress.Total * 100), 0, 100) : 0;
            SetStatus(progress.Message, percent);
            // Progress is mirrored to the background host only while a run is active.
            if (_isBusy) ReportProjectActivity(progress.Message, ActivityState.Preparing);
        }

        private void ReportProjectActivity(string message, ActivityState state, string detail = "")
        {
            // A no-op when no background host is attached. A missing project is reported under the
            // fallback name.
            if (_backgroundHost == null) return;
            _backgroundHost.ReportForegroundActivity(new ActivitySnapshot
            {
                Id = _foregroundActivityId,
                ProjectName = _currentProject?.Name ?? "Central Brain",
                Message = message,
                State = state,
                Detail = detail,
                CanCancel = state == ActivityState.Preparing
            },
            state == ActivityState.Preparing ? (() => _cancellation?.Cancel()) : null);
        }

        /// <summary>
        /// Switches the bar back to determinate and restores the normal text colour.
        /// </summary>
        private void SetStatus(string message, int percent)
        {
            _statusText.Text = message;
            _statusText.Foreground = Brush("#D7DEE6");
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = percent;
        }

        private void SetBusyStatus(string message)
        {
            _statusText.Text = message;
            // The indeterminate bar shows work whose length is unknown, such as waiting for the
            // project lock.
            _progressBar.IsIndeterminate = true;
            if (_isBusy) ReportProjectActivity(message, ActivityState.Preparing);
        }

        // Builds the dismissible red error banner shown when a project run fails.
        private Border BuildErrorBanner()
        {
            // The message fills the star column, and the two buttons take only the width they
            // need.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 10
            };
            // The text block is a field so ShowErrorBanner can change its text after the banner is
            // built.
            grid.Children.Add(_errorBannerText);

            var openLog = Button("Open Activity & Log", async (_, _) => await NavigateAsync(HubRoute.Project, "log", true));
            openLog.MinWidth = 0;
            openLog.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(openLog, 1);
            grid.Children.Add(openLog);

            var dismiss = Button("Dismiss", (_, _) => HideErrorBanner());
            dismiss.MinWidth = 0;
            dismiss.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(dismiss, 2);
            grid.Children.Add(dismiss);

            // The banner starts hidden; ShowErrorBanner and HideErrorBanner only toggle its
            // visibility.
            var banner = new Border
            {
                Background = Brush("#3A1C1C"),
                BorderBrush = Brush("#8A3B3B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 14, 0, 0),
                IsVisible = false,
                Child = grid
            };
            return banner;
        }

        private void ShowErrorBanner(string message, string title = "Project needs attention")
        {
            var text = message.Trim();
            // Long messages are cut to 300 characters. A 450-character message keeps its first 300
            // characters, with trailing whitespace removed and an ellipsis added. An empty message
            // falls back to a hint about the log.
            if (text.Length > 300) text = text.Substring(0, 300).TrimEnd() + "…";
            _errorBannerText.Text = title + ": " + (string.IsNullOrWhiteSpace(text) ? "Open the project log for details." : text);
            _errorBanner.IsVisible = true;
        }

        private void HideErrorBanner()
        {
            _errorBanner.IsVisible = false;
        }

        /// <summary>
        /// Shows a note when the license check is using the local offline cache.
        /// </summary>
        private void RefreshOfflineLicenseNote()
        {
            // The note is hidden whenever the validator is not using the offline cache.
            if (!LicenseValidator.IsUsingOfflineCache)
            {
                _offlineLicenseText.IsVisible = false;
                return;
            }

            // The cache is read at most once per window. The flag is set before the try, so a
            // failing read is not retried, and the note then falls back to the undated text.
            if (!_offlineLicenseResolved)
            {
                _offlineLicenseResolved = true;
                try
                {
                    var key = LicenseStorage.LoadLicenseKey();
                    if (LicenseCache.TryLoad(key, LicenseValidator.GetMachineFingerprint(), out var snapshot))
                    {
                        _offlineLicenseVerifiedUtc = snapshot.LastLicenseCheckUtc;
                    }
                }
                catch
                {
                }
            }

            _offlineLicenseText.Text = _offlineLicenseVerifiedUtc.HasValue
                ? "Working offline — license verified " + DescribeAge(_offlineLicenseVerifiedUtc.Value) + " ago"
                : "Working offline — license from local cache";
            _offlineLicenseText.IsVisible = true;
        }

        /// <summary>
        /// Rounds the elapsed time down to its largest whole unit. For example, 90 minutes gives "1
        /// hour" and 25 hours gives "1 day". Timestamps in the future are clamped to zero and read
        /// as "less than a minute".
        /// </summary>
        private static string DescribeAge(DateTime utc)
        {
            var age = DateTime.UtcNow - utc;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalMinutes < 1) return "less than a minute";
            if (age.TotalHours < 1)
            {
                var minutes = (int)Math.Floor(age.TotalMinutes);
                return minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + (minutes == 1 ? " minute" : " minutes");
            }
            if (age.TotalDays < 1)
            {
                var hours = (int)Math.Floor(age.TotalHours);
                return hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + (hours == 1 ? " hour" : " hours");
            }
            var days = (int)Math.Floor(age.TotalDays);
            return days.ToString(System.Globalization.CultureInfo.InvariantCulture) + (days == 1 ? " day" : " days");
        }
    }
}
