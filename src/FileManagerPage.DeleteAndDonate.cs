/*
 * Handles three actions on the file manager page: deleting a file or folder after the user
 * confirms it, opening the server's donation page in the default browser, and downloading a file
 * into a temporary local copy for drag-and-drop. After a successful delete it tells the virtual
 * drive service, if there is one, and then reloads the file list and the storage usage. The drag
 * helper creates the target file first and then streams the remote content into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Talrevel.Models;
using Talrevel.Services;
using WinRT.Interop;

namespace Talrevel.Views {
    public sealed partial class FileManagerPage : Page {

        private async Task DeleteWithConfirmationAsync(FileItem item)
        {
            var type = item.IsFolderBool ? "Delete Folder" : "Delete File";
            var message = item.IsFolderBool
                ? $"Are you sure you want to delete the folder '{item.Name}' and all its contents?"
                : $"Are you sure you want to delete '{item.Name}'?";

            // The default button is Close, so pressing Enter cancels the dialog instead of
            // deleting.
            var dialog = new ContentDialog
            {
                Title = type,
                Content = message,
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Any result other than Primary, including dismissing the dialog, returns without
            // calling the API.
            if (result != ContentDialogResult.Primary) return;

            try
            {
                // A failure the service reports comes back as an error string and is shown in a
                // dialog, while thrown exceptions are caught below and shown the same way.
                var (success, error) = await _apiService.DeleteFileAsync(item.Id);
                if (success)
                {
                    if (_virtualDriveService != null)
                    {
                        // Uses the item's name and the folder currently shown, not the item's id.
                        _virtualDriveService.NotifyItemDeleted(item.Name, _currentFolderId);
                    }

                    // The listing is reloaded first and storage usage second, one after the other.
                    await LoadFilesAsync();
                    await LoadStorageUsageAsync();
                }
                else
                {
                    var errDialog = new ContentDialog
                    {
                        Title = "Error",
                        Content = error,
                        CloseButtonText = "OK",
                        XamlRoot = this.XamlRoot
                    };
                    await errDialog.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                var errDialog = new ContentDialog
                {
                    Title = "Error",
                    Content = ex.Message,
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await errDialog.ShowAsync();
            }
        }

        private async void DonateButton_Click(object sender, RoutedEventArgs e)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(_apiService.ServerUrl + "donation.php"));
        }

        /// <summary>
        /// Any exception from the download or the copy is not caught here and goes to the caller.
        /// </summary>
        private async Task<StorageFile?> GetTempFileForDragAsync(FileItem item)
        {
            var tempFolder = ApplicationData.Current.TemporaryFolder;
            StorageFile tempFile = null;
            try 
            {
                tempFile = await tempFolder.CreateFileAsync(item.Name, CreationCollisionOption.GenerateUniqueName);
            }
            catch (InvalidOperationException)
            {
                // WinUI 3 drag-and-drop sometimes fails with naked StorageFile objects that have no physical path.
                // We fallback to standard System.IO to create the file so it has a reliable physical path.
                var tempPath = Path.GetTempPath();
                // Splits on every invalid filename character and rejoins with underscores, so
                // "a:b.txt" becomes "a_b.txt".
                var safeName = string.Join("_", item.Name.Split(Path.GetInvalidFileNameChars()));
                // Appending the tick count keeps repeated drags of the same name apart, so
                // "a_b.txt" becomes "a_b_<ticks>.txt".
                var fileName = $"{Path.GetFileNameWithoutExtension(safeName)}_{DateTime.Now.Ticks}{Path.GetExtension(safeName)}";
                var tempFilePath = Path.Combine(tempPath, fileName);
                // Creates an empty file and closes its handle at once, so the next line and the
                // write stream can open it.
                using (var fs = File.Create(tempFilePath)) { }
                tempFile = await StorageFile.GetFileFromPathAsync(tempFilePath);
            }

            using (var remoteStream = await _apiService.DownloadFileStreamAsync(item.Id))
            using (var localStream = await tempFile.OpenStreamForWriteAsync())
            {
                // Both streams are disposed once the copy finishes, which flushes the local file
                // before it is returned.
                await remoteStream.CopyToAsync(localStream);
            }

            return tempFile;
        }

    }
}
