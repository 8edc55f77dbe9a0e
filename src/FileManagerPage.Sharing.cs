/*
 * Lets the user share a file with another account, browse the files others have shared with them,
 * and set up a microphone preview. Sharing runs through a dialog whose Share button depends on a
 * chosen search suggestion. The chosen user and the optional password go to the API service, and
 * the outcome or exception text appears in a second dialog. The shared-with-me view loads its list
 * before opening, builds one row per file, and closes itself before handing an accepted file to
 * the folder-choosing step. The mic preview builds an audio graph that feeds the selected device
 * into a frame output node, then attaches the page's QuantumStarted handler and starts the graph.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Talrevel.Models;
using Windows.Storage.Pickers;
using Windows.Storage;
using Microsoft.UI.Dispatching;

namespace Talrevel.Views;

public sealed partial class FileManagerPage : Page
{
    /// <summary>
    /// Sends a share request only if Share was pressed with a chosen user. Cancel, or closing the
    /// dialog, sends nothing and shows no message.
    /// </summary>
    private async Task ShareFileInternalAsync(FileItem item)
    {
        var dialog = new ContentDialog
        {
            Title = "Share with User",
            PrimaryButtonText = "Share",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        // Share stays disabled until a suggestion is chosen. Typing a name alone never enables it,
        // and typing after a choice clears it, so Share always goes to the user shown.
        dialog.IsPrimaryButtonEnabled = false;

        var panel = new StackPanel { Spacing = 10 };
        
        var userBox = new AutoSuggestBox
        {
            Header = "Search User",
            PlaceholderText = "Username..."
        };
        
        var passBox = new PasswordBox
        {
            Header = "Password (Optional)"
        };

        // Both handlers below capture this value, and it is read after the dialog closes. It holds
        // the user behind the last chosen suggestion.
        User? selectedUser = null;

        userBox.TextChanged += (s, args) =>
        {
            // Only keystrokes clear the choice. Text the box sets itself, such as the text written
            // in when a suggestion is chosen, keeps the choice.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                selectedUser = null;
                dialog.IsPrimaryButtonEnabled = false;
            }
            // The page's user search: typed text of three characters up, replies for older text
            // dropped, failures shown under the box.
            UserSearchBox_TextChanged(s, args);
        };
        
        userBox.SuggestionChosen += (s, args) =>
        {
            // A chosen item that is not a User leaves the previous choice and the button state as
            // they were.
            if (args.SelectedItem is User u)
            {
                // Editing the text after choosing clears this value and disables Share again.
                selectedUser = u;
                dialog.IsPrimaryButtonEnabled = true;
            }
        };

        panel.Children.Add(userBox);
        panel.Children.Add(passBox);
        
        dialog.Content = panel;

        var result = await dialog.ShowAsync();
        
        // Checking selectedUser as well as the dialog result keeps the request from going out with
        // no recipient.
        if (result == ContentDialogResult.Primary && selectedUser != null)
        {
            try 
            {
                // An empty password box sends an empty string. The service reports its outcome as
                // a bool, and anything it throws goes to the catch below.
                bool success = await _apiService.ShareFileInternalAsync(
                    item.Id, selectedUser.Id, passBox.Password);

                // A false result gets a generic message, because no reason comes back with it.
                var msg = new ContentDialog 
                { 
                    Title = success ? "Success" : "Error", 
                    Content = success ? $"Shared with {selectedUser.Username}" : "Failed to share file.",
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await msg.ShowAsync();
            }
            catch (Exception ex)
            {
                 var err = new ContentDialog 
                { 
                    Title = "Error", 
                    Content = ex.Message,
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await err.ShowAsync();
            }
        }
    }

    // Shared With Me Implementation
    private async void ShowSharedWithMe_Click(object sender, RoutedEventArgs e)
    {
        // Loaded before the dialog opens; a failure is shown in its place.
        List<SharedFile> sharedFiles;
        try
        {
            sharedFiles = await _apiService.GetSharedFilesAsync();
        }
        catch (Exception ex)
        {
            await ShowDialogAsync("Error", $"Failed to load the files shared with you: {ex.Message}");
            return;
        }
        
        var dialog = new ContentDialog
        {
            Title = "Shared with me",
            CloseButtonText = "Close",
            XamlRoot = this.XamlRoot
        };

        // An empty list shows a short note in place of rows, so there are no Accept buttons.
        if (sharedFiles.Count == 0)
        {
            dialog.Content = new TextBlock { Text = "No files shared with you yet.", Margin = new Thickness(0, 10, 0, 0) };
        }
        else
        {
            var listView = new ListView { SelectionMode = ListViewSelectionMode.None, ItemsSource = sharedFiles };
            
            var panel = new StackPanel { Spacing = 10 };
            // Each file gets a two-column row followed by a faint one-pixel divider. The name and
            // details stretch across the first column, and the Accept button sits in the
            // auto-sized right column.
            foreach (var file in sharedFiles)
            {
                var grid = new Grid { Padding = new Thickness(10), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var infoPanel = new StackPanel { Spacing = 4 };
                infoPanel.Children.Add(new TextBlock { Text = file.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                infoPanel.Children.Add(new TextBlock { Text = $"{file.DisplaySize} • Shared by {file.SharedBy} • {file.SharedAt}", FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray) });
                // The orange third line appears only for files that carry a password.
                if (file.HasPassword)
                {
                     infoPanel.Children.Add(new TextBlock { Text = "?? Password Protected", FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange) });
                }

                // The file is stored in Tag so the click handler can read it back from the clicked
                // button.
                var acceptButton = new Button { Content = "Accept", Tag = file };
                acceptButton.Click += async (s, ev) =>
                {
                    var btn = s as Button;
                    if (btn?.Tag is SharedFile f)
                    {
                         // The list dialog is hidden before the folder choice opens, because
                         // only one ContentDialog can be open at a time.
                         dialog.Hide();
                         await SelectFolderAndAcceptAsync(f);
                    }
                };

                Grid.SetColumn(infoPanel, 0);
                Grid.SetColumn(acceptButton, 1);
                grid.Children.Add(infoPanel);
                grid.Children.Add(acceptButton);
                
                panel.Children.Add(grid);
                panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Microsoft.UI.Colors.LightGray), Opacity = 0.3 });
            }

            // Once the rows grow taller than 400 pixels, they scroll inside the dialog.
            dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 400 };
        }

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Any exception while building or starting the graph is caught with no message. Whatever was
    /// assigned before the failure, such as _previewGraph, stays assigned.
    /// </summary>
    private async void LoadPreviewMics()
    {
        try
        {
            // NONE means no microphone was selected, so no graph is built.
            if (_selectedMicId == "NONE") return;

            var settings = new Windows.Media.Audio.AudioGraphSettings(Windows.Media.Render.AudioRenderCategory.Media);
            var graphResult = await Windows.Media.Audio.AudioGraph.CreateAsync(settings);
            
            // If creation fails, the method returns and _previewGraph keeps its earlier value.
            if (graphResult.Status != Windows.Media.Audio.AudioGraphCreationStatus.Success) return;
            
            _previewGraph = graphResult.Graph;

            // Create Output Node
            var outputProps = Windows.Media.MediaProperties.AudioEncodingProperties.CreatePcm(48000, 1, 16);
            // The frame output node is set to 48 kHz, one channel, 16-bit PCM.
            _previewOutputNode = _previewGraph.CreateFrameOutputNode(outputProps);

            // Create Input Node
            Windows.Media.Audio.CreateAudioDeviceInputNodeResult inputNodeResult;
            
            if (!string.IsNullOrEmpty(_selectedMicId) && _selectedMicId != "NONE")
            {
                Windows.Devices.Enumeration.DeviceInformation? deviceInfo = null;
                // DEFAULT leaves deviceInfo null. That sends the call to the overload that opens
                // the system's default capture device.
                if (_selectedMicId != "DEFAULT")
                {
                    deviceInfo = await Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(_selectedMicId);
                }

                if (deviceInfo != null)
                {
                    // A named device is opened with the graph's own encoding properties.
                    inputNodeResult = await _previewGraph.CreateDeviceInputNodeAsync(
                        Windows.Media.Capture.MediaCategory.Other, 
                        _previewGraph.EncodingProperties, // Use graph defaults
                        deviceInfo);
                }
                else
                {
                     inputNodeResult = await _previewGraph.CreateDeviceInputNodeAsync(Windows.Media.Capture.MediaCategory.Other);
                }

                // If the device node fails, the graph still starts, but nothing feeds the output
                // node.
                if (inputNodeResult.Status == Windows.Media.Audio.AudioDeviceNodeCreationStatus.Success)
                {
                    inputNodeResult.DeviceInputNode.AddOutgoingConnection(_previewOutputNode);
                }
            }
            
            // The handler is attached before Start, so it runs from the first quantum.
            _previewGraph.QuantumStarted += PreviewGraph_QuantumStarted;
            _previewGraph.Start();
        }
        catch { }
    }
}
