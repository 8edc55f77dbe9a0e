/*
 * Holds helpers for the file manager page: setters for the upload and download progress bars and
 * status text, a user search that fills an AutoSuggestBox, recording warning dialogs shown one
 * after another, a drive refresh, and two item templates built from XAML text at runtime. The
 * setters touch controls directly, so they must run on the UI thread. Recording warnings may
 * arrive from other threads; they are moved onto the UI thread and chained through one shared
 * task.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Talrevel.Models;
using Talrevel.Services;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.System;

namespace Talrevel.Views;

public sealed partial class FileManagerPage : Page 
{
    private void SetUploadProgress(double progress)
    {
        // This writes to the control directly, so it must be called on the UI thread.
        UploadProgressBar.Value = progress;
    }

    private void SetUploadStatus(string status)
    {
        UploadStatusText.Text = status;
    }

    private void SetDownloadProgress(double progress)
    {
        DownloadProgressBar.Value = progress;
    }

    private void SetDownloadStatus(string status)
    {
        DownloadStatusText.Text = status;
    }

    private async void UserSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typed text of three or more characters searches. For example, "ab" does nothing and
        // "abc" searches. Text set by code, such as choosing a suggestion, is ignored.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput && sender.Text.Length > 2)
        {
            // Each keystroke starts its own search; a reply for text that has changed since is
            // dropped, so a slower earlier reply cannot overwrite the suggestions.
            string text = sender.Text;
            try
            {
                var users = await _apiService.SearchUsersAsync(text);
                // A successful search clears any earlier failure message.
                sender.Description = null;
                if (sender.Text == text) sender.ItemsSource = users;
            }
            catch (Exception ex)
            {
                // On failure the earlier suggestions stay in place, and only the message is shown.
                sender.Description = "Search failed: " + ex.Message;
            }
        }
    }

    // WinUI allows one open ContentDialog per XamlRoot, so each recording warning is shown after
    // the one before it has closed.
    private Task _recordingWarningShown = Task.CompletedTask;

    private void OnRecordingWarning(object sender, string message)
    {
        // The warning can be raised off the UI thread, so the dialog is built and queued on it.
        DispatcherQueue.TryEnqueue(() =>
        {
            var dialog = new ContentDialog
            {
                Title = "Recording Warning",
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };
            // The continuation runs on the UI context, so ShowAsync is called there. Unwrap makes
            // the chain finish when the dialog closes, not when it opens. If two warnings arrive
            // together, the second waits for the first to be dismissed.
            _recordingWarningShown = _recordingWarningShown.ContinueWith(_ => dialog.ShowAsync().AsTask(), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        });
    }

    private async Task RefreshDriveAsync()
    {
        await _virtualDriveService.RefreshDriveContentAsync(null);
    }

    // Tile layout for a file: name, size, icon and a live-updating thumbnail
    private static DataTemplate CreateFileTileTemplate()
    {
        const string xaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid>" +
            "<TextBlock Text=\"{Binding Name}\"/>" +
            "<TextBlock Text=\"{Binding DisplaySize}\"/>" +
            "<FontIcon Glyph=\"{Binding IconGlyph}\"/>" +
            "<Image Source=\"{Binding ThumbnailSource, Mode=OneWay}\"/>" +
            "</Grid>" +
            "</DataTemplate>";
        // The string is parsed on each call, so every call returns a new template.
        return (DataTemplate)XamlReader.Load(xaml);
    }

    // Row layout for a file: icon, name, size and upload date
    private static DataTemplate CreateFileRowTemplate()
    {
        const string xaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid>" +
            "<Grid.ColumnDefinitions>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"*\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "</Grid.ColumnDefinitions>" +
            "<FontIcon Grid.Column=\"0\" Glyph=\"{Binding IconGlyph, Mode=OneTime}\"/>" +
            "<TextBlock Grid.Column=\"1\" Text=\"{Binding Name, Mode=OneTime}\"/>" +
            "<TextBlock Grid.Column=\"2\" Text=\"{Binding DisplaySize, Mode=OneTime}\"/>" +
            "<TextBlock Grid.Column=\"3\" Text=\"{Binding UploadedAt, Mode=OneTime}\"/>" +
            "</Grid>" +
            "</DataTemplate>";
        return (DataTemplate)XamlReader.Load(xaml);
    }
}
