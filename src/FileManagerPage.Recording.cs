/*
 * Toggles a screen recording from one button and keeps the microphone and system-audio device
 * lists current. On start, the handler shows a notice, lets the user pick a capture target, and
 * creates a temporary mp4. It then configures a ScreenRecorder with the chosen device ids and runs
 * it on a background task. When that task ends for any reason, StopAndUploadScreenRecordingAsync
 * is queued on the UI thread. On stop, the handler asks the recorder to stop and restores the
 * button. The refresh rebuilds both combo boxes and re-selects the earlier choice by tag, falling
 * back to the default entry.
 */
using Windows.Devices.Enumeration;
using Windows.Graphics.Capture;
using Windows.Storage;
using System;
using System.IO;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talrevel.Models;
using Talrevel.Services;

namespace Talrevel.Views
{
    public sealed partial class FileManagerPage : Page
    {
        /// <summary>
        /// _isRecording picks the branch, so the same click both starts and stops a recording.
        /// </summary>
        private async void RecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRecording)
            {
                // Start Recording
                try
                {
                    // Show toast
                    var toast = new ContentDialog
                    {
                        Title = "Recording Started",
                        Content = "Please keep the application open. Minimizing the window may stop the recording.",
                        CloseButtonText = "OK",
                        XamlRoot = this.XamlRoot
                    };
                    // Awaiting the notice means the capture picker appears only after the user
                    // closes it.
                    await toast.ShowAsync();

                    // 1. Pick window
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).MainWindow);
                    // A zero handle throws here, and the outer catch turns it into an error
                    // dialog.
                    if (hwnd == IntPtr.Zero) throw new InvalidOperationException("Window handle is invalid.");

                    var picker = new Windows.Graphics.Capture.GraphicsCapturePicker();
                    // The picker needs an owner window in a desktop app, so it is tied to the main
                    // window's handle before it is shown.
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

                    var item = await picker.PickSingleItemAsync();
                    // A cancelled pick returns with nothing changed: _isRecording stays false and
                    // the button keeps its Record look.
                    if (item == null) return;

                    // 2. Setup temporary file for recording
                    StorageFile tempFile;
                    try 
                    {
                        // GenerateUniqueName gives a distinct file name when two recordings start
                        // within the same second.
                        tempFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                            $"Recording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4", 
                            CreationCollisionOption.GenerateUniqueName);
                    }
                    catch (InvalidOperationException)
                    {
                        // This path runs if the app-data temporary folder throws
                        // InvalidOperationException, and it builds the same file name under the
                        // system temp folder instead.
                        string tempFolder = Path.GetTempPath();
                        string fileName = $"Recording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";
                        string fullPath = Path.Combine(tempFolder, fileName);
                        // The using block only creates the file and closes the handle, because
                        // GetFileFromPathAsync needs the file to exist already.
                        using (var fs = File.Create(fullPath)) { }
                        tempFile = await StorageFile.GetFileFromPathAsync(fullPath);
                    }

                    // 3. Create Recorder
                    _screenRecorder = new ScreenRecorder(item);
                    // _selectedMicId holds "NONE", "DEFAULT" or a device id, matching the Tag
                    // values that RefreshAudioDevicesAsync writes.
                    _screenRecorder.MicrophoneDeviceId = _selectedMicId;
                    
                    // Set Microphone name if needed (even for Default, to show in list)
                    if (_selectedMicId == "DEFAULT")
                    {
                        // For "DEFAULT" the current default capture device is resolved only to get
                        // its display name; a failure here reaches the outer error dialog.
                        var defMic = await DeviceInformation.CreateFromIdAsync(Windows.Media.Devices.MediaDevice.GetDefaultAudioCaptureId(Windows.Media.Devices.AudioDeviceRole.Default));
                        _screenRecorder.MicrophoneDeviceName = defMic.Name;
                    }
                    else if (_selectedMicId != "NONE")
                    {
                        try {
                           // If the lookup by id fails, the name comes from the combo box item
                           // with the same Tag. If no item matches, MicrophoneDeviceName stays
                           // unset.
                           var mic = await DeviceInformation.CreateFromIdAsync(_selectedMicId);
                           _screenRecorder.MicrophoneDeviceName = mic.Name;
                        }
                        catch {
                            // Fallback lookup
                            foreach(ComboBoxItem cbi in MicrophoneComboBox.Items)
                            {
                                if ((cbi.Tag as string) == _selectedMicId)
                                {
                                    _screenRecorder.MicrophoneDeviceName = cbi.Content.ToString();
                                    break;
                                }
                            }
                        }
                    }

                    // Only the id is passed for system audio; no device name is looked up.
                    _screenRecorder.SystemAudioDeviceId = _selectedSysAudioId;
                    // Raised from the background recording task; the handler shows it on the UI thread.
                    _screenRecorder.RecordingWarning += OnRecordingWarning;

                    // Recording state and the red Stop button are set only after every setup step
                    // has succeeded, so an exception above leaves the page idle.
                    _isRecording = true;
                    RecordButtonText.Text = "Stop";
                    RecordButton.Style = null; // Clear accent style
                    RecordButton.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red);

                    // Run recording in background Task
                    _recordingTask = Task.Run(async () => 
                    {
                        // StartAsync runs on the thread pool and writes into the tempFile captured
                        // here; the continuation below receives the same file.
                        await _screenRecorder.StartAsync(tempFile);
                    });
                    // However the recording ends, the page confirms and uploads what was captured.
                    _ = _recordingTask.ContinueWith(_ => DispatcherQueue.TryEnqueue(() => _ = StopAndUploadScreenRecordingAsync(tempFile, XamlRoot)));
                }
                catch (Exception ex)
                {
                    // ex.ToString() includes the stack trace as well as the message.
                    var dialog = new ContentDialog {
                        Title = "Error",
                        Content = ex.ToString(),
                        CloseButtonText = "OK",
                        XamlRoot = this.XamlRoot
                    };
                    await dialog.ShowAsync();
                }
            }
            else
            {
                // Stop Recording; StopAndUploadScreenRecordingAsync, reached when the recording task
                // ends, clears _isRecording.
                try
                {
                    // _screenRecorder is null if no recording was ever started on this page.
                    if (_screenRecorder != null)
                    {
                        // Stop errors are swallowed so that the button is reset in every case.
                        await _screenRecorder.StopAsync();
                    }
                }
                catch (Exception) { }

                RecordButtonText.Text = "Record";
                
                // The start branch cleared Style, so the app's accent style is put back if the
                // resources define one.
                if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentStyle))
                {
                    RecordButton.Style = accentStyle as Microsoft.UI.Xaml.Style;
                }
                // Clearing the local Background lets the style's own background show again instead
                // of the red.
                RecordButton.Background = null;
            }
        }

        private void RefreshAudioDevices_Click(object sender, object e)
        {
            // Not awaited; RefreshAudioDevicesAsync catches its own exceptions, so the click handler
            // returns right away.
            _ = RefreshAudioDevicesAsync();
        }

        /// <summary>
        /// Rebuilds both lists, each as None at index 0, Default at index 1, then one item per
        /// enumerated device.
        /// </summary>
        private async Task RefreshAudioDevicesAsync()
        {
            // Any failure is swallowed. If the render enumeration throws, the microphone list has
            // already been rebuilt while the system-audio list is left as it was.
            try
            {
                // Preserve selection
                string currentMicId = _selectedMicId;
                string currentSysId = _selectedSysAudioId;
                
                // Microphones
                var mics = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                // Clearing drops the old selection, which is why the ids were saved first.
                MicrophoneComboBox.Items.Clear();
                
                // Add "None" option
                MicrophoneComboBox.Items.Add(new ComboBoxItem { Content = "None", Tag = "NONE" });

                // Add default
                MicrophoneComboBox.Items.Add(new ComboBoxItem { Content = "Default Microphone", Tag = "DEFAULT" });

                foreach (var mic in mics)
                {
                    MicrophoneComboBox.Items.Add(new ComboBoxItem { Content = mic.Name, Tag = mic.Id });
                }

                ComboBoxItem micMatch = null;
                foreach (ComboBoxItem item in MicrophoneComboBox.Items)
                {
                    if ((item.Tag as string) == currentMicId)
                    {
                        micMatch = item;
                        break;
                    }
                }

                // For example, if the saved mic was unplugged, no Tag matches and Items[1],
                // "Default Microphone", is selected.
                if (micMatch == null && MicrophoneComboBox.Items.Count > 1)
                {
                    micMatch = MicrophoneComboBox.Items[1] as ComboBoxItem;
                }

                if (micMatch != null)
                {
                    MicrophoneComboBox.SelectedItem = micMatch;
                }

                // Render devices (Loopback)
                var renders = await DeviceInformation.FindAllAsync(DeviceClass.AudioRender);
                // Output devices are listed with the same None/Default/devices layout and the same
                // re-selection rule.
                SystemAudioComboBox.Items.Clear();

                // Add "None" option
                SystemAudioComboBox.Items.Add(new ComboBoxItem { Content = "None", Tag = "NONE" });

                // Add default
                SystemAudioComboBox.Items.Add(new ComboBoxItem { Content = "Default Output", Tag = "DEFAULT" });

                foreach (var renderer in renders)
                {
                    SystemAudioComboBox.Items.Add(new ComboBoxItem { Content = renderer.Name, Tag = renderer.Id });
                }

                ComboBoxItem sysMatch = null;
                foreach (ComboBoxItem item in SystemAudioComboBox.Items)
                {
                    if ((item.Tag as string) == currentSysId)
                    {
                        sysMatch = item;
                        break;
                    }
                }

                if (sysMatch == null && SystemAudioComboBox.Items.Count > 1)
                {
                    sysMatch = SystemAudioComboBox.Items[1] as ComboBoxItem;
                }

                if (sysMatch != null)
                {
                    SystemAudioComboBox.SelectedItem = sysMatch;
                }

                // Restart Audio Preview to ensure new devices are active
                StartAudioPreview();
            }
            catch (Exception) { }
        }
    }
}
