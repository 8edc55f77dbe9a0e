/*
 * Adds custom sync folders through a folder picker, runs a folder sync from a dialog, creates
 * share links, shares a file with a searched user, takes screenshots and records the screen. The
 * handlers build their dialogs in code, report progress in statusText, and pass the real work to
 * _viewModel, _syncService or _screenRecorder. Work done off the UI thread returns to it through
 * the page's DispatcherQueue before touching any control. Screenshots and recordings both end with
 * the new file uploaded through _viewModel.UploadFilesAsync.
 */
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Talrevel.Controls;
using Talrevel.Models;
using Windows.System;
using WinRT.Interop;

namespace Talrevel.Views
{
    public sealed partial class FileManagerPage : Page
    {
        /// <summary>
        /// Appends a picked folder's path to customFolders and redraws customFoldersList as one
        /// path per line; the sync dialog later reads that list.
        /// </summary>
        private async void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            var folderPicker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.ComputerFolder
            };
            // The picker is given a wildcard filter entry, since FolderPicker expects at least one
            // file type filter.
            folderPicker.FileTypeFilter.Add("*");

            var hWnd = WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
            // In a desktop WinUI app a picker has no owner window of its own, so it is tied to the
            // main window's handle before it is shown.
            InitializeWithWindow.Initialize(folderPicker, hWnd);

            var folder = await folderPicker.PickSingleFolderAsync();
            // A cancelled pick returns null, and a path already in the list is skipped by exact
            // string match, so the same folder is never listed twice.
            if (folder != null && !customFolders.Contains(folder.Path))
            {
                customFolders.Add(folder.Path);
                customFoldersList.Text = string.Join("\n", customFolders);
                customFoldersList.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private async void SyncDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling the button click keeps the dialog open while the sync runs; it is closed
            // explicitly with sender.Hide once the sync succeeds.
            args.Cancel = true;
            sender.IsPrimaryButtonEnabled = false;
            // Checkbox states are saved before the empty check, so unticking every box is
            // remembered even when no sync starts.
            SaveSyncSetting("Desktop", cbDesktop.IsChecked ?? false);
            SaveSyncSetting("Documents", cbDocuments.IsChecked ?? false);
            SaveSyncSetting("Pictures", cbPictures.IsChecked ?? false);
            SaveSyncSetting("Downloads", cbDownloads.IsChecked ?? false);
            statusText.Text = "Starting sync...";
            var selectedFolders = new List<string>();
            if (cbDesktop.IsChecked ?? false) selectedFolders.Add("Desktop");
            if (cbDocuments.IsChecked ?? false) selectedFolders.Add("Documents");
            if (cbPictures.IsChecked ?? false) selectedFolders.Add("Pictures");
            if (cbDownloads.IsChecked ?? false) selectedFolders.Add("Downloads");

            // With no standard or custom folder there is nothing to sync, so the button is
            // re-enabled and the dialog stays open.
            if (selectedFolders.Count == 0 && customFolders.Count == 0)
            {
                statusText.Text = "No folders selected.";
                sender.IsPrimaryButtonEnabled = true;
                return;
            }

            // Checkbox values and a copy of customFolders are taken here on the UI thread, because
            // the background task below must not read controls and should not see later changes to
            // the list.
            var syncDesktop = cbDesktop.IsChecked ?? false;
            var syncDocuments = cbDocuments.IsChecked ?? false;
            var syncPictures = cbPictures.IsChecked ?? false;
            var syncDownloads = cbDownloads.IsChecked ?? false;
            var syncCustomFolders = new List<string>(customFolders);
            var dispatcherQueue = DispatcherQueue;

            _ = Task.Run(async () =>
            {
                // This Progress is built on a thread-pool thread, where there is no
                // synchronization context to post to, so each report is enqueued to the UI
                // dispatcher by hand before setting statusText.
                var progressHandler = new Progress<string>(s => dispatcherQueue.TryEnqueue(() => statusText.Text = s));
                try
                {
                    await _syncService.SyncFoldersAsync(syncDesktop, syncDocuments, syncPictures, syncDownloads, syncCustomFolders, progressHandler);
                }
                catch (Exception ex)
                {
                    // A failed sync is shown in the dialog, whose Sync button can try again.
                    dispatcherQueue.TryEnqueue(() =>
                    {
                        statusText.Text = $"Sync failed: {ex.Message}";
                        sender.IsPrimaryButtonEnabled = true;
                    });
                    return;
                }

                // Only after a successful sync is the dialog hidden and the file list and storage
                // usage reloaded, in that order, on the UI thread.
                dispatcherQueue.TryEnqueue(async () =>
                {
                    statusText.Text = "Sync completed.";
                    sender.IsPrimaryButtonEnabled = true;
                    sender.Hide();
                    await LoadFilesAsync();
                    await LoadStorageUsageAsync();
                });
            });
        }

        private async void btnShareLink_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless a file is selected and has a remote path.
            if (_viewModel.SelectedFile?.RemotePath == null) return;

            statusText.Text = "Generating link...";
            // A null result counts as failure and is only reported in statusText, with no dialog.
            var result = await _viewModel.CreateShareAsync(_viewModel.SelectedFile.RemotePath);

            if (result != null)
            {
                var textBox = new TextBox { Text = result.Url, IsReadOnly = true };
                var copyBtn = new Button { Content = "Copy to Clipboard" };
                // The handler copies the link URL as plain text and relabels the button so the
                // user sees the copy took effect.
                copyBtn.Click += (s, a) =>
                {
                    var package = new DataPackage();
                    package.SetText(result.Url);
                    Clipboard.SetContent(package);
                    copyBtn.Content = "Copied!";
                };

                var panel = new StackPanel { Spacing = 8 };
                panel.Children.Add(new TextBlock { Text = "Shared Link:", FontWeight = FontWeights.Bold });
                panel.Children.Add(textBox);
                panel.Children.Add(copyBtn);

                // A ContentDialog needs the page's XamlRoot to know where to appear.
                var dialog = new ContentDialog
                {
                    Title = "File Shared",
                    Content = panel,
                    CloseButtonText = "Close",
                    XamlRoot = this.XamlRoot
                };

                await dialog.ShowAsync();
                // This status is set only after the user closes the link dialog.
                statusText.Text = "Link created.";
            }
            else
            {
                statusText.Text = "Failed to create link.";
            }
        }

        private async void btnShareUsers_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedFile?.RemotePath == null) return;

            var panel = new StackPanel { Spacing = 8, Width = 300 };
            var suggestBox = new AutoSuggestBox { PlaceholderText = "Search username..." };
            // The chosen user is shared by the event handlers and the code after the dialog
            // closes; Share is enabled only while it is set.
            Talrevel.Models.User? selectedUser = null;
            var dialog = new ContentDialog
            {
                Title = "Share with User",
                PrimaryButtonText = "Share",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = panel,
                XamlRoot = this.XamlRoot,
                IsPrimaryButtonEnabled = false
            };
            suggestBox.SuggestionChosen += (s, a) =>
            {
                if (a.SelectedItem is Talrevel.Models.User u)
                {
                    selectedUser = u;
                    // Setting Text here raises TextChanged with a non-UserInput reason, so the
                    // choice just made is not cleared by the handler below.
                    s.Text = u.Username;
                    dialog.IsPrimaryButtonEnabled = true;
                }
            };
            suggestBox.TextChanged += async (s, a) =>
            {
                // Typing after a choice clears it and disables Share until a user is chosen again.
                if (a.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                {
                    selectedUser = null;
                    dialog.IsPrimaryButtonEnabled = false;
                }
                // A search starts only from user typing with at least two characters; one typed
                // character clears the choice but runs no search.
                if (a.Reason == AutoSuggestionBoxTextChangeReason.UserInput && s.Text.Length >= 2)
                {
                    // A reply for text that has changed since is dropped, and a failed search is
                    // shown under the box.
                    string text = s.Text;
                    try
                    {
                        var users = await _viewModel.SearchUsersAsync(text);
                        s.Description = null;
                        // For example, typing "an" then "ann" sends two searches; if the "an"
                        // reply comes back after "ann" was typed, its results are ignored.
                        if (s.Text == text) s.ItemsSource = users;
                    }
                    catch (Exception ex)
                    {
                        s.Description = "Search failed: " + ex.Message;
                    }
                }
            };
            panel.Children.Add(suggestBox);

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // The share runs only when the dialog closed through Share and a user is still
                // chosen.
                var selected = selectedUser;
                if (selected != null)
                {
                    statusText.Text = $"Sharing with {selected.Username}...";
                    bool success = await _viewModel.ShareWithUserAsync(_viewModel.SelectedFile.RemotePath, selected.Id);
                    statusText.Text = success ? $"Shared with {selected.Username}" : "Share failed.";
                }
            }
        }

        /// <summary>
        /// Both fields belong to the screenshot flow: the flag is tested and set at the start of
        /// btnScreenshot_Click, and the window reference is cleared when the capture window closes.
        /// </summary>
        private bool _screenshotInProgress;
        private Window? _screenshotWindow;

        private async void btnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (_screenshotInProgress) return;
            _screenshotInProgress = true;

            try
            {
                IntPtr hWnd = WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
                // The main window's handle is passed to ShowWindow before the capture window
                // opens; the ready and closed handlers call ShowWindow with a different command
                // and SetForegroundWindow to bring it back.
                User32.ShowWindow(hWnd, 2);

                _screenshotWindow = new Window
                {
                    Title = "Screenshot",
                    ExtendsContentIntoTitleBar = false,
                    SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop()
                };
                var screenshotPage = new ScreenshotPage();
                // When the capture page reports a saved file, the main window is restored first
                // and then the file is renamed and uploaded.
                screenshotPage.ScreenshotReady += async (s, path) =>
                {
                    User32.ShowWindow(hWnd, 5);
                    User32.SetForegroundWindow(hWnd);
                    await UploadScreenshotAsync(path);
                };
                _screenshotWindow.Content = screenshotPage;
                _screenshotWindow.Closed += (s, args) =>
                {
                    User32.ShowWindow(hWnd, 5);
                    User32.SetForegroundWindow(hWnd);
                    _screenshotWindow = null;
                };
                _screenshotWindow.Activate();
            }
            finally
            {
                // The flag is cleared as soon as the capture window has been activated, not when
                // it closes.
                _screenshotInProgress = false;
            }
        }

        private async void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The recording goes to a UTC-stamped .mp4 in the app's temporary folder,
                // replacing any file of the same name.
                var tempFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                    $"recording_{DateTime.UtcNow:yyyyMMdd_HHmmss}.mp4",
                    CreationCollisionOption.ReplaceExisting);

                // The recording runs on a thread-pool thread and is not awaited here; its finally
                // block always queues the rename and upload back onto the UI thread, after an
                // error message if one was shown.
                var recordTask = Task.Run(async () =>
                {
                    try
                    {
                        await _screenRecorder.RecordAsync(tempFile);
                    }
                    catch (Exception ex)
                    {
                        DispatcherQueue.TryEnqueue(() => statusText.Text = $"Record error: {ex.Message}");
                    }
                    finally
                    {
                        DispatcherQueue.TryEnqueue(async () =>
                        {
                            btnRecord.Content = "Record";
                            var props = await tempFile.GetBasicPropertiesAsync();
                            // LastElapsed is used when set; otherwise the duration is estimated
                            // from file size, e.g. 3,000,000 bytes / 30000.0 = 100. The cast to
                            // ulong drops the fraction, so 12.7 seconds becomes 12.
                            var duration = (ulong)(_screenRecorder.LastElapsed?.TotalSeconds ?? props.Size / 30000.0);
                            // The new name carries the finish time in UTC and the duration, e.g.
                            // recording_<stamp>_100s.mp4.
                            string renamed = $"recording_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{duration}s.mp4";
                            await tempFile.RenameAsync(renamed, NameCollisionOption.ReplaceExisting);
                            await _viewModel.UploadFilesAsync(new[] { tempFile.Path });
                            statusText.Text = $"Recorded: {renamed}";
                        });
                    }
                });

                btnRecord.Content = "Stop Recording";
                statusText.Text = "Recording... press Stop to end.";

                var dialog = new ContentDialog
                {
                    Title = "Recording",
                    CloseButtonText = "Stop Recording",
                    XamlRoot = XamlRoot
                };
                // The dialog's close button calls Stop on the recorder; the upload then follows
                // from the background task's finally block.
                dialog.CloseButtonClick += (s, a) =>
                {
                    _screenRecorder.Stop();
                };

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // This catches failures of file creation or of the dialog itself, not errors
                // inside RecordAsync, which the background task reports.
                statusText.Text = $"Record error: {ex.Message}";
            }
        }

        /// <summary>
        /// Renames a saved screenshot to a timestamp one second earlier than the one in its name,
        /// then reloads the list and uploads the renamed file.
        /// </summary>
        private async Task UploadScreenshotAsync(string path)
        {
            var savedPath = path;
            if (path != null && File.Exists(path))
            {
                var dir = Path.GetDirectoryName(path)!;
                var ext = Path.GetExtension(path);
                var nameNoExt = Path.GetFileNameWithoutExtension(path);
                // The name is reduced to its timestamp text by removing the "screenshot_" prefix
                // and every dot; if that text does not parse with ScreenshotPage.TimestampFormat,
                // the current local time is used.
                var dtStr = nameNoExt.Replace("screenshot_", "").Replace(".", "");
                if (!DateTime.TryParseExact(dtStr, ScreenshotPage.TimestampFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                    dt = DateTime.Now;
                var jpgDt = dt.AddSeconds(-1);
                savedPath = Path.Combine(dir, $"screenshot_{jpgDt.ToString(ScreenshotPage.TimestampFormat)}{ext}");
                int sc = 1;
                while (File.Exists(savedPath)) savedPath = Path.Combine(dir, $"screenshot_{jpgDt.ToString(ScreenshotPage.TimestampFormat)}_{sc++}{ext}");
                File.Move(path, savedPath);
            }
            // A path that was not null but did not exist is passed on unchanged and still
            // uploaded.
            if (savedPath != null)
            {
                await LoadFilesAsync();
                await _viewModel.UploadFilesAsync(new[] { savedPath });
            }
        }
    }
}
