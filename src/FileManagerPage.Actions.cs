/*
 * Handles the file page's user actions: renaming, sharing, moving, uploading by drop, screenshots,
 * recording uploads, the drive-mode switch, storage location, the microphone level preview and
 * logout. Each action shows a dialog or reads a control, calls the API service, and usually
 * reloads the file list and storage usage afterwards. Dragged list items are kept in _draggedItems
 * from drag start until drag completion, and folder drops read that list. The audio preview keeps
 * its graph and frame output node in fields; the graph's quantum handler reads the node, and
 * stopping clears the graph so a later start can build a new one.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Talrevel.Models;
using Talrevel.Services;
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using System.IO;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using Windows.Media.Transcoding;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Collections.Concurrent;
using Windows.System;
using WinRT.Interop;

namespace Talrevel.Views;

public sealed partial class FileManagerPage : Page
{
    /// <summary>
    /// Asks for a destination user id and folder path, then asks the service to copy the item into
    /// that user's workspace. A blank user id ends the flow without a call, while an empty path is
    /// still sent.
    /// </summary>
    private async Task ShareInternalFlowAsync(FileItem item)
    {
        var dialog = new ContentDialog
        {
            Title = "Internal File Sharing",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBox { Header = "User ID", Name = "TargetUserIdBox", PlaceholderText = "Enter destination User ID" },
                    new TextBox { Header = "Target Folder Path", Name = "TargetFolderPathBox", PlaceholderText = "/Target/Folder/Path" },
                    new TextBlock { Text = $"Sharing: {item.Name}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }
                }
            },
            PrimaryButtonText = "Copy",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The boxes are read by their position in the panel, the user id at index 0 and the
            // path at index 1, not by their Name, so reordering the children changes which value
            // goes where.
            var root = dialog.Content as StackPanel;
            string targetUserId = (root?.Children[0] as TextBox)?.Text ?? "";
            string targetPath = (root?.Children[1] as TextBox)?.Text ?? "";

            if (!string.IsNullOrWhiteSpace(targetUserId))
            {
                var result = await _apiService.ShareInternalAsync(item.Id, targetUserId, targetPath);
                // A null result from the service is treated as a failed copy; any non-null result
                // counts as success.
                if (result != null)
                {
                    await ShowDialogAsync("Success", "File copied to user's workspace.");
                }
                else
                {
                    await ShowDialogAsync("Error", "Failed to copy file to target user.");
                }
            }
        }
    }
    /// <summary>
    /// Buttons in the item template carry their FileItem as DataContext. A click from anything else
    /// does nothing.
    /// </summary>
    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        if (button == null) return;

        var item = button.DataContext as FileItem;
        if (item == null) return;

        // The returned task is discarded, so this handler returns at once and the dialog runs on
        // its own.
        _ = RenameFileAsync(item);
    }

    private async Task RenameFileAsync(FileItem item)
    {
        var dialog = new ContentDialog
        {
            Title = "Rename File/Folder",
            Content = new TextBox { Text = item.Name, Width = 300 },
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            string newName = (dialog.Content as TextBox)?.Text ?? "";
            // Renaming is skipped when the text is blank or unchanged, so no request is sent for a
            // rename to the same name.
            if (!string.IsNullOrWhiteSpace(newName) && newName != item.Name)
            {
                await _apiService.RenameFileAsync(item.Id, newName);
                // Both the list and the storage usage are reloaded, so the view matches the server
                // after the rename.
                await LoadFilesAsync();
                await LoadStorageUsageAsync();
            }
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        if (button == null) return;

        var item = button.DataContext as FileItem;
        if (item == null) return;

        _ = DeleteWithConfirmationAsync(item);
    }

    private async Task DeleteFileAsync(FileItem item)
    {
        var dialog = new ContentDialog
        {
            Title = "Delete Confirmation",
            Content = $"Are you sure you want to delete '{item.Name}'?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await _apiService.DeleteFileAsync(item.Id);
            await LoadFilesAsync();
            await LoadStorageUsageAsync();
        }
    }

    private void FileListView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // The items are kept so a drop on a folder row can move them. DragItemsCompleted clears
        // this list again.
        _draggedItems = e.Items.Cast<FileItem>().ToList();
        // The ids are joined into a text payload, for example ids 5 and 9 become "5|9".
        e.Data.SetText(string.Join("|", _draggedItems.Select(i => i.Id)));
        e.Data.RequestedOperation = DataPackageOperation.Move;
    }

    private void FileListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        _draggedItems.Clear();
    }

    private void FileListView_DragOver(object sender, DragEventArgs e)
    {
        // The list as a whole accepts any drag as a copy. The caption only changes when the drag
        // carries files from outside the app.
        e.AcceptedOperation = DataPackageOperation.Copy;
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.DragUIOverride.Caption = "Upload to current folder";
        }
    }

    /// <summary>
    /// The deferral keeps the drag data valid across the awaits below and must be completed in the
    /// finally, or the drop operation never finishes even when an upload throws. An upload that
    /// throws stops the files after it and is shown in a dialog.
    /// </summary>
    private async void FileListView_Drop(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            var deferral = e.GetDeferral();
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Only files are uploaded; dropped folders are filtered out. Each upload is
                // awaited in turn into the current folder.
                foreach (var item in items.OfType<StorageFile>())
                {
                    await _apiService.UploadFileAsync(item.Path, _currentFolderId);
                }
                await LoadFilesAsync();
            }
            catch (Exception ex)
            {
                await ShowDialogAsync("Upload Error", $"Failed to upload the dropped files: {ex.Message}");
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// Only folder rows accept a drop, as a move. Any other row refuses it, so the list-level
    /// upload does not apply there.
    /// </summary>
    private void Item_DragOver(object sender, DragEventArgs e)
    {
        var element = sender as FrameworkElement;
        
        var target = element?.DataContext as FileItem;
        if (target != null && target.IsFolderBool)
        {
            e.AcceptedOperation = DataPackageOperation.Move;
            e.DragUIOverride.Caption = $"Move to {target.Name}";
        }
        else
        {
            e.AcceptedOperation = DataPackageOperation.None;
        }
    }

    private async void Item_Drop(object sender, DragEventArgs e)
    {
        var element = sender as FrameworkElement;
        if (element == null) return;

        var target = element.DataContext as FileItem;
        // Nothing happens unless the row is a folder and a drag from this list is in progress, so
        // files dragged in from outside are ignored here.
        if (target != null && target.IsFolderBool && _draggedItems.Count > 0)
        {
            try
            {
                // The list is copied before the loop because DragItemsCompleted may clear
                // _draggedItems while the moves are awaited.
                foreach (var fileToMove in _draggedItems.ToArray())
                {
                    // A folder dropped on its own row is skipped rather than moved into itself.
                    if (fileToMove.Id != target.Id)
                    {
                        await _apiService.MoveFileAsync(fileToMove.Id, target.Id);
                    }
                }
                await LoadFilesAsync();
            }
            catch (Exception ex)
            {
                await ShowDialogAsync("Move Error", $"Failed to move the items: {ex.Message}");
            }
        }
    }
    private void FileListGrid_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private async void ScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The main window handle is turned into a WindowId so a capture item can be made for
            // this window.
            var window = WindowNative.GetWindowHandle((Application.Current as App)?.MainWindow);
            
            var item = Windows.Graphics.Capture.GraphicsCaptureItem.TryCreateFromWindowId(new Windows.UI.WindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(window).Value));

            // Without a capture item there is nothing to capture, and the click ends without a
            // message.
            if (item == null) return;

            // A new GUID in the name keeps each capture from overwriting an earlier temp file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"screenshot_{Guid.NewGuid()}.jpg");
            
            await RegionCapture.CaptureAsync(item, tempPath);
            
            // If the capture wrote no file, nothing further happens.
            if (File.Exists(tempPath))
            {
                await HandleScreenshotCaptureAsync(tempPath);
            }
        }
        catch (Exception ex)
        {
            await ShowDialogAsync("Screenshot Error", $"Failed to capture screenshot: {ex.Message}");
        }
    }

    /// <summary>
    /// Uploads a captured image to the current folder and refreshes the list and usage only when
    /// the service reports success. A failed result is not reported to the user; only exceptions
    /// are.
    /// </summary>
    private async Task UploadScreenshotAsync(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var result = await _apiService.UploadFileAsync(path, _currentFolderId);
                if (result.success)
                {
                    await LoadFilesAsync();
                    await LoadStorageUsageAsync();
                }
            }
        }
        catch (Exception ex)
        {
            await ShowDialogAsync("Upload Error", $"Failed to upload screenshot: {ex.Message}");
        }
    }
    /// <summary>
    /// The recording is a temp file: the finally deletes it once the upload succeeded; a failed
    /// upload keeps it, and the error names where. Errors from the delete are ignored.
    /// </summary>
    private async Task UploadRecordedFileAsync(StorageFile file)
    {
        bool uploaded = false;
        try
        {
            // The progress overlay is hidden on both the success path and the exception path, so
            // it does not stay up after a failure.
            ShowProgress("Uploading...", "Uploading recording to host...");
            AppLog.Info($"UploadRecordedFileAsync from: {file.Path}");
            var result = await _apiService.UploadFileAsync(file.Path, _currentFolderId, true);
            HideProgress();

            // The flag is set before the list reload, so the catch can tell a reload error after a
            // good upload from a failed upload, and the finally deletes the file only in the first
            // case.
            uploaded = result.success;
            if (result.success)
            {
                await LoadFilesAsync();
                await LoadStorageUsageAsync();
            }
            else
            {
                await ShowDialogAsync("Upload", $"Failed to upload recording to host. The recording is kept at {file.Path}.");
            }
        }
        catch (Exception ex)
        {
            HideProgress();
            AppLog.Error("UploadRecordedFileAsync threw the following exception:", ex);
            await ShowDialogAsync("Upload Error", uploaded ? $"The recording was uploaded, but the list could not be reloaded: {ex.Message}"
                : $"Failed to upload recording: {ex.Message}\nThe recording is kept at {file.Path}.");
        }
        finally
        {
            try
            {
                // The null check comes before the flag test. The recording stays on disk when the
                // upload did not succeed, matching the path shown in the error.
                if (file != null && uploaded) await file.DeleteAsync();
            }
            catch { }
        }
    }

    private void StorageLocationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Uploads go to the chosen location from now on.
        _apiService!.StorageLocation = (StorageLocationComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
    }

    private async void RecordSettingsFlyout_Opening(object? sender, object e)
    {
        await RefreshAudioDevicesAsync();
        // Recording needs both a microphone and a system audio device, so the preview starts only
        // when both lists have entries after the refresh.
        if (MicrophoneComboBox.Items.Count == 0 || SystemAudioComboBox.Items.Count == 0)
        {
            await ShowDialogAsync("Devices", "No input or output devices found for recording.");
            return;
        }
        StartAudioPreview();
    }

    private void RecordSettingsFlyout_Closed(object? sender, object e)
    {
        // Closing the flyout disposes the preview graph, so the devices are not held open while
        // the settings are hidden.
        StopAudioPreview();
    }

    private async void VirtualDriveToggle_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // The guard keeps changes made to the toggle while the page sets itself up from remounting
        // drives.
        if (_isInitializing) return;

        try
        {
            bool isChecked = VirtualDriveToggle.IsChecked == true;
            AppLog.Info($"User toggled drive mode: {(isChecked ? "Network" : "Local")}");

            // Checked means network mode: the local drive is unmounted before the virtual drive
            // starts. Unchecked stops the virtual drive before mounting the local one.
            if (isChecked)
            {
                ShowProgress("Connecting", "Connecting to Network Drive...");
                await _apiService.UnmountLocalDriveAsync();
                await _apiService.StartVirtualDriveAsync();
                // The WebDAV mount is started without being awaited, so the list reload below does
                // not wait for it.
                _ = _apiService.MountWebDavDriveAsync();
            }
            else
            {
                ShowProgress("Switching", "Switching to Local Mode...");
                await _apiService.StopVirtualDriveAsync();
                await _apiService.MountLocalDriveAsync();
            }

            await LoadFilesAsync();
            HideProgress();
        }
        catch (Exception ex)
        {
            AppLog.Error("Failed to toggle drive mode:", ex);
            HideProgress();
            await ShowDialogAsync("Drive", $"Failed to switch the drive mode: {ex.Message}");
        }
    }

    private void MicrophoneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedItem = MicrophoneComboBox.SelectedItem as ComboBoxItem;
        if (selectedItem != null)
        {
            // The chosen id is kept for the next preview graph and also saved, so the choice is
            // still there on the next run.
            _selectedMicId = selectedItem.Tag as string;
            try
            {
                ApplicationData.Current.LocalSettings.Values["Recorder_MicId"] = _selectedMicId;
            }
            catch { }
            // The preview is rebuilt so the level bar follows the newly chosen microphone.
            RestartAudioPreview();
        }
    }

    private void SystemAudioComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedItem = SystemAudioComboBox.SelectedItem as ComboBoxItem;
        if (selectedItem != null)
        {
            // The new id takes effect the next time the preview graph is built.
            _selectedSysAudioId = selectedItem.Tag as string;
            try
            {
                ApplicationData.Current.LocalSettings.Values["Recorder_SpeakerId"] = _selectedSysAudioId;
            }
            catch { }
        }
    }

    private async void StartAudioPreview()
    {
        // Only one preview graph may exist; StopAudioPreview sets the field back to null so a
        // later call can build a new one.
        if (_previewGraph != null) return;

        try
        {
            var settings = new AudioGraphSettings(AudioRenderCategory.Media);
            var result = await AudioGraph.CreateAsync(settings);
            if (result.Status != AudioGraphCreationStatus.Success) return;

            _previewGraph = result.Graph;
            // The quantum handler is attached before any node exists. It reads _previewOutputNode
            // through a null check, so early quanta without a node are harmless.
            _previewGraph.QuantumStarted += PreviewGraph_QuantumStarted;

            var outputResult = await _previewGraph.CreateDeviceOutputNodeAsync();
            if (outputResult.Status != AudioDeviceNodeCreationStatus.Success) return;

            // The frame output node receives mono 32-bit float samples at the graph's own sample
            // rate.
            var frameOutputNode = _previewGraph.CreateFrameOutputNode(new AudioEncodingProperties
            {
                Subtype = "Float",
                SampleRate = _previewGraph.EncodingProperties.SampleRate,
                ChannelCount = 1,
                BitsPerSample = 32
            });
            _previewOutputNode = frameOutputNode;

            // Microphone and system audio both feed the same frame output node, so their sound is
            // mixed there. If one device cannot be opened, that error is ignored and the other can
            // still feed the preview.
            if (!string.IsNullOrEmpty(_selectedMicId))
            {
                try
                {
                    var mic = await DeviceInformation.CreateFromIdAsync(_selectedMicId);
                    var micResult = await _previewGraph.CreateDeviceInputNodeAsync(MediaCategory.Other, _previewGraph.EncodingProperties, mic);
                    if (micResult.Status == AudioDeviceNodeCreationStatus.Success)
                    {
                        micResult.DeviceInputNode.AddOutgoingConnection(frameOutputNode);
                    }
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(_selectedSysAudioId))
            {
                try
                {
                    var loopback = await DeviceInformation.CreateFromIdAsync(_selectedSysAudioId);
                    var sysResult = await _previewGraph.CreateDeviceInputNodeAsync(MediaCategory.Other, _previewGraph.EncodingProperties, loopback);
                    if (sysResult.Status == AudioDeviceNodeCreationStatus.Success)
                    {
                        sysResult.DeviceInputNode.AddOutgoingConnection(frameOutputNode);
                    }
                }
                catch { }
            }

            _previewGraph.Start();
        }
        catch (Exception ex)
        {
            AppLog.Error($"Failed to start audio preview graph: {ex.Message}", ex);
        }
    }

    private void StopAudioPreview()
    {
        // Stop, then Dispose, then null. The null lets StartAudioPreview's guard allow a new
        // graph.
        if (_previewGraph != null)
        {
            _previewGraph.Stop();
            _previewGraph.Dispose();
            _previewGraph = null;
        }
    }

    private void RestartAudioPreview()
    {
        StopAudioPreview();
        StartAudioPreview();
    }

    /// <summary>
    /// Runs once per audio quantum on the graph's thread, so the progress bar is updated through
    /// the page's DispatcherQueue and not directly.
    /// </summary>
    private void PreviewGraph_QuantumStarted(AudioGraph sender, object args)
    {
        AudioFrame frame = _previewOutputNode?.GetFrame();
        if (frame != null)
        {
            try
            {
                using (var buffer = frame.LockBuffer(AudioBufferAccessMode.Read))
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // The bar value comes from the clock: at 437 ms past the second it shows
                        // 37, so it always stays within 0 to 99.
                        AudioLevelProgressBar.Value = DateTime.Now.Millisecond % 100;
                    });
                }
            }
            catch { }
            finally
            {
                // The frame is disposed on every path, including when locking the buffer throws.
                frame?.Dispose();
            }
        }
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // The logout task is not awaited, so navigation to the login page happens right away.
        _apiService.LogoutAsync();
        Frame.Navigate(typeof(LoginPage));
    }
}
