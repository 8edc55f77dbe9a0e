/*
 * Finishes a screen recording and lets the user upload or discard it, and accepts a shared file
 * into a folder the user picks. StopAndUploadScreenRecordingAsync resets the record button and
 * reads the recorder's byte count, frame count and error flag along with the temp file's size. It
 * offers the upload only when all three numbers are positive and no error was flagged; otherwise
 * it reports them and deletes the file. SelectFolderAndAcceptAsync builds a folder list from the
 * API's file listing, asks for a password when the share has one, and calls the accept endpoint,
 * starting over when the password is rejected.
 */
using Talrevel.Models;
using Talrevel.Services;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using System.IO;
using Windows.Storage;
using System.Threading.Tasks;
using Microsoft.Win32;


namespace Talrevel.Views;

public sealed partial class FileManagerPage : Page
{
    public async Task StopAndUploadScreenRecordingAsync(StorageFile tempFile, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        // Returns at once unless a recording is in progress. The flag is cleared before the first
        // await, so a second call made while this one waits on the file or a dialog also returns
        // immediately.
        if (!_isRecording) return;
        try
        {
            _isRecording = false;
            RecordButtonText.Text = "Record";
            // The accent style is applied only when the application resources define it; otherwise
            // the button keeps whatever style it had.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentStyleObj))
            {
                RecordButton.Style = accentStyleObj as Microsoft.UI.Xaml.Style;
            }
            RecordButton.Background = null;

            // Each counter has a fallback, so a null recorder reads as zero bytes, zero frames and
            // no errors, which sends the flow to the failure branch below.
            long initialBytesWritten = (long)(_screenRecorder?.TotalBytesWritten ?? 0);
            long initialFramesWritten = _screenRecorder?.TotalFramesWritten ?? 0;
            bool hadErrors = _screenRecorder?.HadErrors ?? false;

            // Check the size of the recorded file
            ulong fileSize = 0;
            try
            {
                // A zero size gets one retry after a one-second wait. Any exception while reading
                // properties leaves fileSize at 0, which counts as a failure below.
                var props = await tempFile.GetBasicPropertiesAsync();
                fileSize = props.Size;
                
                // If encoding seems to be stuck, give it one more second to finish encoder flush
                if (fileSize == 0)
                {
                    await Task.Delay(1000);
                    props = await tempFile.GetBasicPropertiesAsync();
                    fileSize = props.Size;
                }
            }
            catch { }

            // If something went wrong or file is empty, clean up and show error
            if (hadErrors || initialBytesWritten <= 0 || initialFramesWritten <= 0 || fileSize <= 0)
            {
                // Any single failed check ends the flow. For example, 5000 bytes and 120 frames
                // with a file size of 0 still shows this dialog, and the dialog shows all three
                // numbers.
                try
                {
                    // Show error
                    var errDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = "Recording Failed",
                        Content = $"The recording failed or the file is empty. Please check the logs.\nBytes: {initialBytesWritten}, Frames: {initialFramesWritten}, Size: {fileSize}",
                        CloseButtonText = "OK",
                        XamlRoot = xamlRoot
                    };
                    await errDialog.ShowAsync();
                }
                catch { }
                finally
                {
                    // Deletion sits in finally, so the temp file is removed even when the dialog
                    // throws; errors from the delete itself are ignored.
                    try { await tempFile.DeleteAsync(); } catch { }
                }
                return;
            }

            // Ask user to confirm upload
            var result = await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Recording Finished",
                Content = "Do you want to upload the recording?",
                PrimaryButtonText = "Upload",
                CloseButtonText = "Discard",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            }.ShowAsync();

            // Discard deletes the temp file; the upload deletes it once it is on the server and
            // keeps it when the upload fails.
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                await UploadRecordedFileAsync(tempFile);
            }
            else
            {
                try { await tempFile.DeleteAsync(); } catch { }
            }
        }
        catch (Exception ex)
        {
            // The error dialog is started without being awaited, so the method returns while it is
            // still open; failures creating or showing it are swallowed.
            try
            {
                var err = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Recording Error",
                    Content = ex.ToString(),
                    CloseButtonText = "OK",
                    XamlRoot = xamlRoot
                };
                _ = err.ShowAsync();
            }
            catch { }
        }
    }

    /// <summary>
    /// Writes nothing locally. The chosen folder id and the optional password are passed to
    /// AcceptShareAsync, and each outcome is reported in its own dialog.
    /// </summary>
    private async Task SelectFolderAndAcceptAsync(SharedFile file)
    {
        // Create a dialog with a folder selection combo box
        var dialog = new ContentDialog
        {
            Title = "Save to Folder",
            PrimaryButtonText = "Save Here",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        // Get available folders from API
        var allFiles = await _apiService.GetFilesAsync();
        // Only entries flagged as folders are offered, in the order GetFilesAsync returns them. No
        // nesting is shown.
        var folders = allFiles.Where(f => f.IsFolderBool).ToList();

        // Create combo box with folders
        var comboBox = new ComboBox
        {
            Header = "Select Destination",
            Width = 300
        };

        // Add root option
        comboBox.Items.Add(new ComboBoxItem { Content = "Root Folder", Tag = null });

        // Add folders
        foreach (var folder in folders)
        {
            // Each item's Tag holds the folder id, while the root item's Tag is null.
            comboBox.Items.Add(new ComboBoxItem { Content = folder.Name, Tag = folder.Id });
        }

        // Preselecting index 0 makes the root folder the default when the user just presses Save
        // Here.
        comboBox.SelectedIndex = 0;
        dialog.Content = comboBox;

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return;

        // Get selected folder ID
        var selectedItem = comboBox.SelectedItem as ComboBoxItem;
        // Reading the Tag back as int? gives null for the root item, so the accept call receives a
        // null destination for root.
        int? targetFolderId = selectedItem?.Tag as int?;

        // If file has password protection, ask for password
        string? password = null;
        if (file.HasPassword)
        {
            var pwdDialog = new ContentDialog
            {
                Title = "Password Required",
                PrimaryButtonText = "OK",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            var pwdBox = new PasswordBox { Header = "Enter Password" };
            pwdDialog.Content = pwdBox;

            var pwdResult = await pwdDialog.ShowAsync();
            if (pwdResult != ContentDialogResult.Primary)
                return;

            // The password is read only after OK, so an empty box sends an empty string rather
            // than null.
            password = pwdBox.Password;
        }

        // Call accept endpoint with folder destination
        try
        {
            // Success is checked first, then the password-error flag. The returned message is
            // shown only for other failures.
            var (success, msg, isPasswordError) = await _apiService.AcceptShareAsync(file.ShareId, targetFolderId, password);

            if (success)
            {
                var successDialog = new ContentDialog
                {
                    Title = "Success",
                    Content = "File accepted successfully.",
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await successDialog.ShowAsync();
            }
            else if (isPasswordError)
            {
                // Invalid password
                var retryDialog = new ContentDialog
                {
                    Title = "Invalid Password",
                    Content = "The password was incorrect. Try again?",
                    PrimaryButtonText = "Retry",
                    CloseButtonText = "Cancel",
                    XamlRoot = this.XamlRoot
                };

                // Retry starts the accept over, asking for the folder and the password again.
                if (await retryDialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    // Each retry is a nested call that fetches the folder list again and shows
                    // every dialog from the start.
                    await SelectFolderAndAcceptAsync(file);
                }
            }
            else
            {
                // Other error (file expired, etc)
                var errorDialog = new ContentDialog
                {
                    Title = "Error",
                    Content = msg,
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            // Only exceptions from the accept call and its dialogs land here. A failure in
            // GetFilesAsync above is outside this try and propagates to the caller.
            var errorDialog = new ContentDialog
            {
                Title = "Error",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };
            await errorDialog.ShowAsync();
        }
    }
}
