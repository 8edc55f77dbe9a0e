/*
 * Two dialog flows for the file manager page. The sync button reads saved on/off states for four
 * known folders through GetSyncSetting and builds a settings dialog with one checkbox per folder
 * and a list of custom folders chosen with a folder picker. Starting the sync saves the checkbox
 * states with SaveSyncSetting, then passes the checked names and the custom paths to
 * _syncService.SyncFoldersAsync, and reports success or the full exception text. The update prompt
 * calls _updateService.PerformUpdateAsync only when the user confirms. Every dialog is given this
 * page's XamlRoot, which WinUI 3 needs before a ContentDialog can be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Talrevel.Models;
using Windows.Storage;

namespace Talrevel.Views
{
    public sealed partial class FileManagerPage : Page
    {
        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a sync service there is nothing to call later, so the user gets an error and
            // no settings dialog is built.
            if (_syncService == null)
            {
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "Error",
                    Content = "Sync service is not initialized.",
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await errorDialog.ShowAsync();
                return;
            }

            try
            {
                ContentDialog dialog = new ContentDialog
                {
                    Title = "Sync Settings",
                    PrimaryButtonText = "Start Sync",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.XamlRoot
                };

                StackPanel panel = new StackPanel { Spacing = 10 };

                // Each checkbox starts from its stored setting. The Content text is also the
                // folder name handed to the sync service, so changing the label changes what is
                // synced.
                CheckBox cbDesktop = new CheckBox { Content = "Desktop", IsChecked = GetSyncSetting("Desktop") };
                CheckBox cbDocuments = new CheckBox { Content = "Documents", IsChecked = GetSyncSetting("Documents") };
                CheckBox cbPictures = new CheckBox { Content = "Pictures", IsChecked = GetSyncSetting("Pictures") };
                CheckBox cbDownloads = new CheckBox { Content = "Downloads", IsChecked = GetSyncSetting("Downloads") };

                TextBlock statusText = new TextBlock { Text = "Ready", Foreground = new SolidColorBrush(Colors.Gray) };

                // Custom folders live only for this one dialog, captured by both lambdas below.
                // Unlike the checkboxes they start empty each time and are never saved.
                List<string> customFolders = new List<string>();
                TextBlock customFoldersList = new TextBlock { Text = "No custom folders selected.", Foreground = new SolidColorBrush(Colors.Gray), TextWrapping = TextWrapping.Wrap };
                Button addFolderButton = new Button { Content = "Add Folder" };
                addFolderButton.Click += async (s, evt) =>
                {
                    Windows.Storage.Pickers.FolderPicker folderPicker = new Windows.Storage.Pickers.FolderPicker();
                    folderPicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                    // The wildcard filter is set on the picker here even though it selects
                    // folders, not files.
                    folderPicker.FileTypeFilter.Add("*");

                    // Desktop WinUI 3 pickers must be tied to a window handle, here the app's main
                    // window, before they can be shown.
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
                    WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);

                    var folder = await folderPicker.PickSingleFolderAsync();
                    // A null folder means the user cancelled the picker, so nothing changes.
                    if (folder != null)
                    {
                        // This checks the chosen folder's direct subfolders, not the folder
                        // itself. For example, picking a folder that contains a child named Sync
                        // is refused and nothing is added.
                        foreach (var item in await folder.GetFoldersAsync())
                        {
                            if (item.Name == "Sync")
                            {
                                ContentDialog errorDialog = new ContentDialog
                                {
                                    Title = "Error",
                                    Content = "Folder 'Sync' is not allowed as a custom folder.",
                                    CloseButtonText = "OK",
                                    XamlRoot = this.XamlRoot
                                };
                                await errorDialog.ShowAsync();
                                return;
                            }
                        }

                        // Duplicates are caught by exact path string, so picking C:\Work twice
                        // adds it once.
                        if (!customFolders.Contains(folder.Path))
                        {
                            customFolders.Add(folder.Path);
                            // Only the last path segment is shown, so C:\A\Data and D:\B\Data both
                            // appear as Data, while the full paths are still kept in
                            // customFolders.
                            customFoldersList.Text = string.Join("\n", customFolders.Select(f => System.IO.Path.GetFileName(f)));
                        }
                    }
                };

                panel.Children.Add(new TextBlock { Text = "Select folders to sync to 'Sync' folder on server:" });
                panel.Children.Add(cbDesktop);
                panel.Children.Add(cbDocuments);
                panel.Children.Add(cbPictures);
                panel.Children.Add(cbDownloads);
                panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Colors.LightGray), Margin = new Thickness(0, 10, 0, 10) });
                panel.Children.Add(new TextBlock { Text = "Custom Folders:" });
                panel.Children.Add(customFoldersList);
                panel.Children.Add(addFolderButton);
                panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Colors.LightGray), Margin = new Thickness(0, 10, 0, 10) });
                panel.Children.Add(statusText);

                dialog.Content = panel;

                dialog.PrimaryButtonClick += async (s, evt) =>
                {
                    try
                    {
                        // The settings are saved before the sync starts, so they persist even if
                        // the sync throws.
                        SaveSyncSetting("Desktop", cbDesktop.IsChecked == true);
                        SaveSyncSetting("Documents", cbDocuments.IsChecked == true);
                        SaveSyncSetting("Pictures", cbPictures.IsChecked == true);
                        SaveSyncSetting("Downloads", cbDownloads.IsChecked == true);

                        // Only checked boxes are passed, by their label. With Desktop and Pictures
                        // checked the names are Desktop and Pictures, followed by the full custom
                        // paths.
                        await _syncService.SyncFoldersAsync(new[] { cbDesktop, cbDocuments, cbPictures, cbDownloads }.Where(cb => cb.IsChecked == true).Select(cb => (string)cb.Content), customFolders);
                        ContentDialog successDialog = new ContentDialog
                        {
                            Title = "Sync Success",
                            Content = "Folders synced successfully!",
                            CloseButtonText = "OK",
                            XamlRoot = this.XamlRoot
                        };
                        await successDialog.ShowAsync();
                    }
                    catch (Exception ex)
                    {
                        // Failures inside this handler are caught here, because the outer try does
                        // not cover code that runs after the click handler's awaits.
                        ContentDialog errorDialog = new ContentDialog
                        {
                            Title = "Sync Error",
                            Content = ex.ToString(),
                            CloseButtonText = "OK",
                            XamlRoot = this.XamlRoot
                        };
                        await errorDialog.ShowAsync();
                    }
                };

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // This catch covers building and showing the settings dialog. The Add Folder
                // handler has no catch of its own.
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "Sync Error",
                    Content = ex.ToString(),
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }

        /// <summary>
        /// Being async void, this method cannot be awaited by its callers, and any exception from
        /// the update is not returned to them.
        /// </summary>
        private async void ShowUpdateDialog()
        {
            ContentDialog updateDialog = new ContentDialog
            {
                Title = "Update Available",
                Content = "A new version of the application is available. Would you like to update now?",
                PrimaryButtonText = "Update",
                CloseButtonText = "Later",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            var result = await updateDialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // The update runs only on the Update button. Closing with Later does nothing.
                await _updateService.PerformUpdateAsync(this.XamlRoot);
            }
        }
    }
}
