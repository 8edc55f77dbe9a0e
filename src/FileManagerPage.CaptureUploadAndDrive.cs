/*
 * Uploads captured screen recordings and screenshots to remote storage and mounts or unmounts a
 * virtual drive from a toggle. Each upload handler finds a named root-level folder, creates it if
 * absent, shows the upload panel during the upload, and then refreshes storage usage. The file
 * list is reloaded only when the user is viewing the target folder. The handlers share the page's
 * _apiService, _currentFolderId and the UploadProgressPanel controls. The drive toggle calls
 * _virtualDriveService for drive Z and, after a mount, reports quota and starts a background
 * content refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Talrevel.Views;

public sealed partial class FileManagerPage
{
    private async Task HandleFileCaptureAsync(Windows.Storage.StorageFile? file)
    {
        // Stays null unless the folder is found or created; null is passed to the upload as the
        // root, and the success dialog then names the root folder.
        int? recordingsFolderId = null;
        try
        {
            var files = await _apiService.GetFilesAsync(null);
            var recordingsFolder = files.FirstOrDefault(f => f.IsFolderBool && f.Name == "Screen Recorder");
            if (recordingsFolder == null)
            {
                // Creation returns only a bool, so the root listing is fetched again to learn the
                // new folder's id; if it still isn't found, the id stays null.
                bool created = await _apiService.CreateFolderAsync("Screen Recorder", null);
                if (created)
                {
                    var updatedFiles = await _apiService.GetFilesAsync(null);
                    recordingsFolder = updatedFiles.FirstOrDefault(f => f.IsFolderBool && f.Name == "Screen Recorder");
                    recordingsFolderId = recordingsFolder?.Id;
                }
            }
            else
            {
                recordingsFolderId = recordingsFolder.Id;
            }
        }
        catch (Exception)
        {
            // ignore
        }

        // Any failure in the folder lookup was swallowed above, so the upload still runs, against
        // the root in that case.
        try
        {
            UploadProgressPanel.Visibility = Visibility.Visible;
            UploadStatusText.Text = "Uploading recording...";
            // The upload call reports no progress, so the bar is indeterminate rather than showing
            // a percentage.
            UploadProgressBar.IsIndeterminate = true;

            var result = await _apiService.UploadFileAsync(file!.Path, recordingsFolderId);

            // The panel is hidden before any dialog is shown, on both the success and failure
            // paths.
            UploadProgressPanel.Visibility = Visibility.Collapsed;

            if (result.success)
            {
                // Both ids may be null, so viewing the root while the recording went to the root
                // also triggers a reload.
                if (_currentFolderId == recordingsFolderId)
                {
                    await LoadFilesAsync();
                }
                // Usage is refreshed after every successful upload, whichever folder is on screen.
                await LoadStorageUsageAsync();

                var successDialog = new ContentDialog
                {
                    Title = "Upload Complete",
                    Content = recordingsFolderId != null ? "Your recording has been uploaded to 'Screen Recorder'." : "Your recording has been uploaded to the root folder.",
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await successDialog.ShowAsync();
            }
            else
            {
                var dialog = new ContentDialog
                {
                    Title = "Upload Failed",
                    Content = result.message,
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            UploadProgressPanel.Visibility = Visibility.Collapsed;
            var dialog = new ContentDialog
            {
                Title = "Upload Error",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
    private async Task HandleScreenshotCaptureAsync(string path)
    {
        int? screenshotsFolderId = null;
        // Unlike the recording handler, folder lookup errors here fall into the same catch as the
        // upload and abort it with an Error dialog.
        try
        {
            var files = await _apiService.GetFilesAsync(null);
            var screenshotsFolder = files.FirstOrDefault(f => f.IsFolderBool && f.Name == "Screenshots");
            if (screenshotsFolder == null)
            {
                bool created = await _apiService.CreateFolderAsync("Screenshots", null);
                if (created)
                {
                    var updatedFiles = await _apiService.GetFilesAsync(null);
                    screenshotsFolder = updatedFiles.FirstOrDefault(f => f.IsFolderBool && f.Name == "Screenshots");
                    screenshotsFolderId = screenshotsFolder?.Id;
                }
            }
            else
            {
                screenshotsFolderId = screenshotsFolder.Id;
            }

            UploadProgressPanel.Visibility = Visibility.Visible;
            UploadStatusText.Text = "Uploading Screenshot...";
            UploadProgressBar.IsIndeterminate = true;

            var result = await _apiService.UploadFileAsync(path, screenshotsFolderId);

            UploadProgressPanel.Visibility = Visibility.Collapsed;
            
            // A successful screenshot upload shows no dialog and deletes the captured temp file;
            // only failures are reported.
            if (result.success)
            {
                // This runs before the reloads, so an exception while deleting skips them and
                // shows the Error dialog even though the upload succeeded.
                System.IO.File.Delete(path);
                if (_currentFolderId == screenshotsFolderId)
                {
                    await LoadFilesAsync();
                }
                await LoadStorageUsageAsync();
            }
            else
            {
                var dialog = new ContentDialog
                {
                    Title = "Upload Failed",
                    Content = result.message,
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            // The exception may arrive after the panel was made visible, so it is collapsed here
            // as well.
            UploadProgressPanel.Visibility = Visibility.Collapsed;
            var dialog = new ContentDialog
            {
                Title = "Error",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }

    /// <summary>
    /// Wired to both Checked and Unchecked of the VirtualDriveToggle button: checked mounts Z:,
    /// unchecked unmounts it.
    /// </summary>
    private async void VirtualDriveToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true mounts; false or null takes the
        // unmount branch.
        if (VirtualDriveToggle.IsChecked == true)
        {
            if (await _virtualDriveService.MountDriveAsync('Z'))
            {
                try
                {
                    var (bytesUsed, bytesQuota, _, _) = await _apiService.GetStorageUsageAsync();
                    string usedStr = FormatSize(bytesUsed);
                    // A quota of 0 or less is shown as "Unlimited", e.g. bytesQuota 0 gives "...
                    // used of Unlimited".
                    string limitStr = bytesQuota > 0 ? FormatSize(bytesQuota) : "Unlimited";
                    var dialog = new ContentDialog
                    {
                        Title = "Virtual Drive Mounted",
                        Content = $"Drive Z: is now accessible.\nStorage Quota: {usedStr} used of {limitStr}",
                        CloseButtonText = "OK",
                        XamlRoot = this.XamlRoot
                    };
                    // The dialog is not awaited, so the background sync starts while it is still
                    // open. The empty catch keeps a usage lookup error from stopping that sync.
                    _ = dialog.ShowAsync();
                }
                catch { }
                
                // Initial sync
                _ = Task.Run(async () => await _virtualDriveService.RefreshDriveContentAsync(null));
            }
            else
            {
                // Resetting the toggle raises Unchecked, which re-enters this handler through the
                // unmount branch.
                VirtualDriveToggle.IsChecked = false;
                var dialog = new ContentDialog
                {
                    Title = "Error",
                    Content = "Failed to mount virtual drive Z:",
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }
        else
        {
            // The unmount result is not checked, and the toggle stays unchecked whatever it
            // returns.
            await _virtualDriveService.UnmountDriveAsync('Z');
        }
    }
}
