/*
 * Implements the main file-browser page. It lists the current folder's items, uploads and
 * downloads files, opens files in an in-app viewer or an external app, and shows storage and
 * donation progress. The API, sync and virtual-drive services come from the running App; Loaded
 * wires hotkeys and drive events and Unloaded removes them again. Uploads and downloads each own a
 * cancellation source that lives only while a transfer runs, and the cancel buttons and
 * drive-status handler read it to tell whether a user-started transfer is active. A
 * window-procedure hook routes Ctrl+S and Ctrl+R to the screenshot and record handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talrevel.Models;
using Talrevel.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Media.Playback;
using Windows.Storage;

namespace Talrevel.Views;

public sealed partial class FileManagerPage : Microsoft.UI.Xaml.Controls.Page
{
    private readonly ApiService? _apiService;
    private readonly SyncService? _syncService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Folder whose contents are listed; null means the root, which is what Home resets to.
    /// </summary>
    private int? _currentFolderId = null;
    private List<FileItem> _draggedItems = new();
    private Microsoft.UI.Xaml.DispatcherTimer? _keepAliveTimer;
    private readonly VirtualDriveService? _virtualDriveService;
    private ScreenRecorder? _screenRecorder;
    private bool _isRecording = false;
    private System.Threading.Tasks.Task? _recordingTask;
    private ScreenshotWindow? _screenshotWindow;
    private IntPtr _hWnd;
    /// <summary>
    /// Held in a field so the delegate stays reachable for as long as the window holds its function
    /// pointer; a collected delegate would leave the window calling freed code.
    /// </summary>
    private User32.WndProcDelegate? _newWndProc;
    /// <summary>
    /// Previous window procedure, returned by SetWindowLongPtr. Every message is forwarded to it,
    /// and it is put back on unload; zero means nothing is hooked.
    /// </summary>
    private IntPtr _oldWndProc = IntPtr.Zero;
    private const int HOTKEY_ID_SCREENSHOT = 9001;
    private const int HOTKEY_ID_RECORD = 9002;
    /// <summary>
    /// "DEFAULT" is the fallback when no device id was saved; Loaded overwrites it from local
    /// settings.
    /// </summary>
    private string _selectedMicId = "DEFAULT";
    private string _selectedSysAudioId = "DEFAULT";
    private Windows.Media.Audio.AudioGraph? _previewGraph;
    private Windows.Media.Audio.AudioFrameOutputNode? _previewOutputNode;

    /// <summary>
    /// Non-null only while a download runs. It is disposed and reset to null in that download's
    /// finally block.
    /// </summary>
    private System.Threading.CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Non-null only while a picker-started upload runs. OperationStatusChanged uses null to tell
    /// drive-side activity apart from an upload it must not hide.
    /// </summary>
    private System.Threading.CancellationTokenSource? _uploadCts;
    private bool _isInitializing;

    public FileManagerPage()
    {
        InitializeComponent();
        
        // If the current application is not an App, the services stay null, and the null checks in
        // the handlers make them return early.
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            _apiService = app.ApiService;
            _syncService = app.SyncService;
            _updateService = new UpdateService(_apiService);
            _virtualDriveService = app.VirtualDriveService;
        }
        
        // Setup keep-alive timer (every 5 minutes)
        _keepAliveTimer = new Microsoft.UI.Xaml.DispatcherTimer();
        _keepAliveTimer.Interval = TimeSpan.FromMinutes(5);
        _keepAliveTimer.Tick += KeepAliveTimer_Tick;
        _keepAliveTimer.Start();
        
        Loaded += FileManagerPage_Loaded;
        Unloaded += FileManagerPage_Unloaded;
    }

    /// <summary>
    /// Runs every five minutes on the UI thread. When signed out it does nothing, so no ping or
    /// storage refresh is sent.
    /// </summary>
    private async void KeepAliveTimer_Tick(object? sender, object e)
    {
        // Send keep-alive ping
        if (_apiService != null && _apiService.IsLoggedIn)
        {
            await _apiService.KeepAliveAsync();
            // Refresh storage usage
            await LoadStorageUsageAsync();
        }
    }

    /// <summary>
    /// Undoes what Loaded set up: it stops the keep-alive timer, removes the hotkeys and window
    /// hook, and detaches the same drive handlers. This keeps handlers from stacking when the page
    /// is loaded again.
    /// </summary>
    private void FileManagerPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _keepAliveTimer?.Stop();
        UninitializeHotKeys();
        if (_virtualDriveService != null)
        {
            _virtualDriveService.DriveChanged -= VirtualDriveService_DriveChanged;
            _virtualDriveService.OperationStatusChanged -= VirtualDriveService_OperationStatusChanged;
        }
        // Stop media playback when leaving the page
        if (MediaPlayer.MediaPlayer != null)
        {
            MediaPlayer.MediaPlayer.Pause();
            MediaPlayer.Source = null;
        }
    }

    /// <summary>
    /// Steps run in order: maximize the main window, hook hotkeys, subscribe to drive events, then
    /// load the list, storage usage, shared badge and update state one after another.
    /// PopulateStorageLocations is async void and is not awaited.
    /// </summary>
    private async void FileManagerPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            IntPtr hWnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).MainWindow);
            User32.ShowWindow(hWnd, 3); // SW_MAXIMIZE = 3
        }
        catch { }

        InitializeHotKeys();
        
        if (_virtualDriveService != null)
        {
            _virtualDriveService.DriveChanged += VirtualDriveService_DriveChanged;
            _virtualDriveService.OperationStatusChanged += VirtualDriveService_OperationStatusChanged;
        }
        
        await LoadFilesAsync();
        await LoadStorageUsageAsync();
        await CheckSharedFilesAsync();
        await CheckForUpdatesAsync();
        PopulateStorageLocations();
        
        // Load saved audio settings
        try
        {
            // A missing key, or a value that is not a string, falls back to "DEFAULT".
            _selectedMicId = ApplicationData.Current.LocalSettings.Values["Recorder_MicId"] as string ?? "DEFAULT";
            _selectedSysAudioId = ApplicationData.Current.LocalSettings.Values["Recorder_SpeakerId"] as string ?? "DEFAULT";
        }
        catch {}
    }

    /// <summary>
    /// The event is marshalled onto the page's dispatcher queue because it updates controls, which
    /// must be touched on the UI thread.
    /// </summary>
    private void VirtualDriveService_DriveChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            await LoadFilesAsync();
            await LoadStorageUsageAsync();
        });
    }

    /// <summary>
    /// Shows drive activity in the same panel the upload uses. Any status other than "Idle" shows
    /// it with an indeterminate bar.
    /// </summary>
    private void VirtualDriveService_OperationStatusChanged(object? sender, string status)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (status != "Idle")
            {
                UploadProgressPanel.Visibility = Visibility.Visible;
                UploadStatusText.Text = status;
                UploadProgressBar.IsIndeterminate = true;
                
                // With no picker upload running, there is nothing on this page to cancel, so the
                // cancel button stays disabled.
                if (_uploadCts == null)
                {
                    CancelUploadButton.IsEnabled = false;
                }
            }
            else
            {
                // On "Idle" the panel is hidden only when no picker upload owns it, so a running
                // upload keeps its progress display.
                if (_uploadCts == null)
                {
                    UploadProgressPanel.Visibility = Visibility.Collapsed;
                    UploadProgressBar.IsIndeterminate = false;
                }
            }
        });
    }

    /// <summary>
    /// Fills the combo with each location's value as text and its key in Tag. When any exist, the
    /// first is selected and the combo is then collapsed, so the first location is the one in
    /// effect.
    /// </summary>
    private async void PopulateStorageLocations()
    {
        try
        {
            var locations = await _apiService!.GetStorageLocationsAsync();
            StorageLocationComboBox.Items.Clear();
            foreach (var loc in locations)
            {
                StorageLocationComboBox.Items.Add(new ComboBoxItem 
                { 
                    Content = loc.Value, 
                    Tag = loc.Key 
                });
            }
            if (StorageLocationComboBox.Items.Count > 0)
            {
                StorageLocationComboBox.SelectedIndex = 0;
                StorageLocationComboBox.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception)
        {
            // Silent fail for locations
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // The Update button is shown only when a newer version is reported; any failure leaves
            // it as it was.
            bool updateAvailable = await _updateService.CheckForUpdatesAsync();
            if (updateAvailable)
            {
                UpdateButton.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateButton.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception)
        {
            // Silent fail for update checks during startup
        }
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        ShowUpdateDialog();
    }

    private async Task CheckSharedFilesAsync()
    {
        try
        {
            // The badge shows when at least one shared file is returned and is collapsed for an
            // empty list.
            var sharedFiles = await _apiService!.GetSharedFilesAsync();
            if (sharedFiles.Count > 0)
            {
                SharedBadge.Visibility = Visibility.Visible;
            }
            else
            {
                SharedBadge.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception)
        {
            // Silent fail
        }
    }

    private async void SharedFilesButton_Click(object sender, RoutedEventArgs e)
    {
    }

    private async Task AcceptShareFlowAsync(SharedFile file)
    {
    }

    /// <summary>
    /// ItemsSource is cleared first, so the old listing disappears while loading. If the call
    /// throws, the list stays empty and the loading ring still stops in finally.
    /// </summary>
    private async Task LoadFilesAsync()
    {
        LoadingRing.IsActive = true;
        FileListView.ItemsSource = null;

        try
        {
            var files = await _apiService!.GetFilesAsync(_currentFolderId);
            FileListView.ItemsSource = files;
        }
        catch (Exception)
        {
        }
        finally
        {
            LoadingRing.IsActive = false;
        }
    }

    /// <summary>
    /// Acts on the selected item. A folder becomes the current folder and its name the header text;
    /// any other item is opened.
    /// </summary>
    private async void FileListView_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (FileListView.SelectedItem is FileItem item)
        {
            if (item.IsFolderBool)
            {
                _currentFolderId = item.Id;
                CurrentFolderText.Text = item.Name;
                await LoadFilesAsync();
            }
            else
            {
                // Open file
                await OpenFileAsync(item);
            }
        }
    }

    /// <summary>
    /// The file is first fetched to a temp location. The lower-cased extension then picks the
    /// viewer: images go to the image overlay, videos to the media overlay, and everything else to
    /// the default external app.
    /// </summary>
    private async Task OpenFileAsync(FileItem item)
    {
        try
        {
            // Download file to temp and open with default app
            var tempFile = await DownloadToTempAsync(item);
            if (tempFile != null)
            {
                // If it's an image or video, use the in-app viewer
                string ext = System.IO.Path.GetExtension(tempFile.Name).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp")
                {
                    // The stream is disposed when this block ends; the bitmap has already decoded
                    // from it by then.
                    using var stream = await tempFile.OpenAsync(Windows.Storage.FileAccessMode.Read);
                    var bitmapImage = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                    await bitmapImage.SetSourceAsync(stream);
                    ImageViewer.Source = bitmapImage;
                    MediaPlayerOverlay.Visibility = Visibility.Collapsed;
                    ImageViewerOverlay.Visibility = Visibility.Visible;
                }
                else if (ext == ".mp4" || ext == ".mkv" || ext == ".mov" || ext == ".avi" || ext == ".webm" || ext == ".wmv" || ext == ".flv")
                {
                    // Not wrapped in using, because the media source reads from this stream while
                    // playback runs.
                    var stream = await tempFile.OpenAsync(Windows.Storage.FileAccessMode.Read);
                    MediaPlayer.Source = Windows.Media.Core.MediaSource.CreateFromStream(stream, tempFile.ContentType);
                    MediaPlayer.MediaPlayer.Play();
                    ImageViewerOverlay.Visibility = Visibility.Collapsed;
                    MediaPlayerOverlay.Visibility = Visibility.Visible;
                }
                else
                {
                    // External apps don't work with virtual drives, copy to a writable temp directory
                    // (the process's: an unpackaged app has no ApplicationData temp folder)
                    var localTempFile = await tempFile.CopyAsync(await StorageFolder.GetFolderFromPathAsync(Path.GetTempPath()), tempFile.Name, Windows.Storage.NameCollisionOption.ReplaceExisting);
                    // The launch is not awaited; any failure it reports is not observed here.
                    _ = Windows.System.Launcher.LaunchFileAsync(localTempFile);
                }
            }
        }
        catch (Exception ex)
        {
            UploadStatusText.Text = "Error opening file: " + ex.Message;
            UploadProgressPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Reports status text into the upload panel and returns null when a service is missing or the
    /// fetch throws. Either way OpenFileAsync then does nothing more.
    /// </summary>
    private async Task<Windows.Storage.StorageFile?> DownloadToTempAsync(FileItem item)
    {
        try
        {
            UploadStatusText.Text = "Opening: " + item.Name;
            UploadProgressBar.Value = 0;
            UploadProgressPanel.Visibility = Visibility.Visible;

            if (_apiService == null || _virtualDriveService == null)
                return null;

            // Download to temp
            var progress = new Progress<string>(status => UploadStatusText.Text = status);
            return await _virtualDriveService.DownloadFileToTempAsync(item.Id, item.Name, progress);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[ERROR] DownloadToTemp: {ex.Message}");
        }
        return null;
    }

    private void CloseMediaPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (MediaPlayer.MediaPlayer != null)
        {
            MediaPlayer.MediaPlayer.Pause();
        }
        // The source is cleared even if no player exists, so the element releases the stream.
        MediaPlayer.Source = null;
        MediaPlayerOverlay.Visibility = Visibility.Collapsed;
    }

    private void CloseImageViewer_Click(object sender, RoutedEventArgs e)
    {
        ImageViewer.Source = null;
        ImageViewerOverlay.Visibility = Visibility.Collapsed;
    }

    private async void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        _currentFolderId = null;
        CurrentFolderText.Text = "";
        await LoadFilesAsync();
    }

    /// <summary>
    /// Uploads the picked files one after another into the current folder. A cancelled picker gives
    /// an empty list and nothing happens.
    /// </summary>
    private async void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add("*"); // Allow all file types

        // Windows Store apps use WinRT.Interop.WindowNative
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker,
            WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).MainWindow));

        var files = await picker.PickMultipleFilesAsync();

        if (files.Count > 0)
        {
            _uploadCts = new System.Threading.CancellationTokenSource();
            var token = _uploadCts.Token;
            
            UploadProgressBar.Value = 0;
            UploadProgressPanel.Visibility = Visibility.Visible;
            CancelUploadButton.IsEnabled = true;

            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked between files, and the token is also passed into
                    // each upload so a file in progress can stop.
                    if (token.IsCancellationRequested) break;
                    
                    var file = files[i];
                    UploadStatusText.Text = $"Uploading {i + 1}/{files.Count}: {file.Name}";
                    
                    // Progress arrives as a fraction scaled by 100, so 0.5 shows as 50 on the bar.
                    var progress = new Progress<double>(value => UploadProgressBar.Value = value * 100);
                    await _virtualDriveService!.UploadFileAsync(
                        file,
                        _currentFolderId,
                        progress,
                        token,
                        new Progress<string>(status => UploadStatusText.Text = status));
                }
                
                if (!token.IsCancellationRequested)
                {
                    UploadStatusText.Text = "Complete!";
                    UploadProgressBar.Value = 100;
                }
                
                // The listing and usage are refreshed even after cancellation between files, so
                // any files already uploaded appear.
                await LoadFilesAsync();
                await LoadStorageUsageAsync();
            }
            catch (OperationCanceledException)
            {
                UploadStatusText.Text = "Upload canceled";
            }
            catch (Exception ex)
            {
                UploadStatusText.Text = "Error: " + ex.Message;
            }
            finally
            {
                // Clearing the source here marks the upload as finished for OperationStatusChanged
                // and the cancel button.
                if (_uploadCts != null)
                {
                    _uploadCts.Dispose();
                    _uploadCts = null;
                }
                
                // The final status stays visible for three seconds before the panel is reset.
                await System.Threading.Tasks.Task.Delay(3000);
                UploadProgressPanel.Visibility = Visibility.Collapsed;
                UploadProgressBar.Value = 0;
                CancelUploadButton.IsEnabled = false;
            }
        }
    }

    private void CancelUploadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_uploadCts != null)
        {
            // Only requests cancellation. The upload loop stops at its next check, or through
            // OperationCanceledException from the upload call.
            _uploadCts.Cancel();
            CancelUploadButton.IsEnabled = false;
            UploadStatusText.Text = "Canceling...";
        }
    }

    private bool GetSyncSetting(string key)
    {
        try
        {
            var settings = ApplicationData.Current.LocalSettings;
            // True only when "Sync_"+key exists and holds true. A stored non-bool makes the cast
            // throw, and the catch turns that into false.
            return settings.Values.ContainsKey("Sync_" + key) && (bool)settings.Values["Sync_" + key];
        }
        catch
        {
            return false;
        }
    }

    private void SaveSyncSetting(string key, bool value)
    {
        try
        {
            var settings = ApplicationData.Current.LocalSettings;
            // Uses the same "Sync_" prefix that GetSyncSetting reads.
            settings.Values["Sync_" + key] = value;
        }
        catch
        {
            // Silent fail
        }
    }

    private async Task LoadStorageUsageAsync()
    {
        // Don't try to load if not logged in
        if (_apiService == null || !_apiService.IsLoggedIn) return;
        
        try
        {
            var result = await _apiService.GetStorageUsageAsync();
            var used = result.Item1;
            var total = result.Item2;
            // Only the first, second and fourth tuple items are used: bytes used, bytes total and
            // amount donated.
            var donated = result.Item4;
            
            // Storage usage
            if (total > 0)
            {
                // For example, 512 used of 2048 total gives 25.0%, with sizes formatted by
                // FileItem.FormatSize.
                var percent = (double)used / total * 100;
                StorageProgressBar.Value = percent;
                StoragePercentText.Text = $"{percent:F1}%";
                
                // Format size
                string usedStr = FormatSize(used);
                string totalStr = FormatSize(total);
                StorageUsageText.Text = $"{usedStr} of {totalStr}";
            }
            else
            {
                // A total of zero or less is shown as unlimited, with an empty bar.
                StorageUsageText.Text = "Unlimited";
                StorageProgressBar.Value = 0;
                StoragePercentText.Text = "0%";
            }
            
            // Donation progress ($1000 goal)
            var goal = 1000.0;
            // For example, 250 donated gives 25.0%. Anything above the goal is capped at 100 so
            // the bar never overflows.
            var donationPercent = donated / goal * 100;
            if (donationPercent > 100) donationPercent = 100;
            DonationProgressBar.Value = donationPercent;
            DonationPercentText.Text = $"{donationPercent:F1}%";
            DonationText.Text = $"${donated:F2} raised of ${goal:F2} goal";
        }
        catch
        {
            // Silent fail
        }
    }

    private string FormatSize(long bytes) => FileItem.FormatSize(bytes);

    private void RefreshStorageButton_Click(object sender, RoutedEventArgs e)
    {
        _ = LoadStorageUsageAsync();
    }

    private async void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://discord.gg/EXAMPLE"));
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ERROR] Could not open Discord link: {ex.Message}");
        }
    }

    private void InitializeHotKeys()
    {
        try
        {
            var window = ((App)Microsoft.UI.Xaml.Application.Current).MainWindow;
            _hWnd = WinRT.Interop.WindowNative.GetWindowHandle(window);

            // A zero handle means no window, so neither hotkeys nor the hook are installed and
            // UninitializeHotKeys skips its work.
            if (_hWnd != IntPtr.Zero)
            {
                // MOD_CONTROL = 0x0002
                User32.RegisterHotKey(_hWnd, HOTKEY_ID_SCREENSHOT, 0x0002, (uint)Windows.System.VirtualKey.S);
                User32.RegisterHotKey(_hWnd, HOTKEY_ID_RECORD, 0x0002, (uint)Windows.System.VirtualKey.R);

                _newWndProc = new User32.WndProcDelegate(WndProc);
                // Replaces the window procedure with WndProc and keeps the old one so messages can
                // be forwarded and the original restored.
                _oldWndProc = User32.SetWindowLongPtr(_hWnd, User32.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_newWndProc));
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ERROR] Global hooks init: {ex.Message}");
        }
    }

    private void UninitializeHotKeys()
    {
        try
        {
            if (_hWnd != IntPtr.Zero)
            {
                User32.UnregisterHotKey(_hWnd, HOTKEY_ID_SCREENSHOT);
                User32.UnregisterHotKey(_hWnd, HOTKEY_ID_RECORD);

                // The old procedure is restored only if one was saved. It is then zeroed so a
                // second uninit does not restore it again.
                if (_oldWndProc != IntPtr.Zero)
                {
                    User32.SetWindowLongPtr(_hWnd, User32.GWLP_WNDPROC, _oldWndProc);
                    _oldWndProc = IntPtr.Zero;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ERROR] Global hooks uninit: {ex.Message}");
        }
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // Hotkey ids from wParam are matched to the two registered ids; other hotkey ids are
        // ignored. Every message, hotkeys included, then goes on to the previous procedure.
        if (msg == User32.WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (id == HOTKEY_ID_SCREENSHOT)
            {
                ScreenshotButton_Click(null, null);
            }
            else if (id == HOTKEY_ID_RECORD)
            {
                RecordButton_Click(null, null);
            }
        }
        return User32.CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row's FileItem. The download is started without awaiting
        // it.
        if (sender is Button button && button.DataContext is FileItem item)
        {
            _ = DownloadFileAsync(item);
        }
    }

    /// <summary>
    /// Asks for a save location, then streams the file into it in 81920-byte chunks with progress
    /// and cancellation. A cancelled picker returns null and nothing happens.
    /// </summary>
    private async System.Threading.Tasks.Task DownloadFileAsync(FileItem item)
    {
        if (_apiService == null) return;

        var picker = new Windows.Storage.Pickers.FileSavePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker, 
            WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).MainWindow));

        string ext = System.IO.Path.GetExtension(item.Name);
        // The save picker is limited to the file's own extension; "." stands for a name with none.
        picker.FileTypeChoices.Add("File", new List<string>() { ext == "" ? "." : ext });
        picker.SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(item.Name);

        var file = await picker.PickSaveFileAsync();
        if (file != null)
        {
            _downloadCts = new System.Threading.CancellationTokenSource();
            var token = _downloadCts.Token;

            try
            {
                DownloadProgressPanel.Visibility = Visibility.Visible;
                DownloadProgressBar.Value = 0;
                DownloadStatusText.Text = "Starting download: " + item.Name;
                CancelDownloadButton.IsEnabled = true;

                IProgress<double> httpProgress = new Progress<double>(val => DownloadProgressBar.Value = val * 100);
                var statusProgress = new Progress<string>(status => DownloadStatusText.Text = status);

                // Returning here still runs finally, which disposes the token source and hides the
                // panel after the delay.
                if (_virtualDriveService == null) return;

                var (stream, contentLength) = await _virtualDriveService.DownloadFileStreamAsync(item.Id, item.Name);
                
                // Write direct to downloads
                using var transferStream = stream;
                using var fileStream = await file.OpenStreamForWriteAsync();
                
                var buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;

                // The token is passed to the read and write calls, so cancelling can throw
                // OperationCanceledException mid-chunk as well as end the loop at the next check.
                while ((bytesRead = await transferStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    if (token.IsCancellationRequested) break;
                    
                    await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                    totalRead += bytesRead;
                    
                    // Progress is reported only when a length is known. For example, 40960 of
                    // 163840 bytes reports 0.25 and shows 25 on the bar.
                    if (contentLength > 0)
                    {
                        httpProgress.Report((double)totalRead / contentLength);
                    }
                }

                // After a cancellation that ended the loop by break, the status stays at
                // "Canceling..." rather than showing complete.
                if (!token.IsCancellationRequested)
                {
                    DownloadStatusText.Text = "✅ Download complete";
                    DownloadProgressBar.Value = 100;
                }
            }
            catch (OperationCanceledException)
            {
                DownloadStatusText.Text = "Download canceled";
            }
            catch (Exception ex)
            {
                DownloadStatusText.Text = "❌ Error: " + ex.Message;
                Debug.WriteLine($"[ERROR] Download Archive: {ex.Message}");
            }
            finally
            {
                if (_downloadCts != null)
                {
                    _downloadCts.Dispose();
                    _downloadCts = null;
                }

                await System.Threading.Tasks.Task.Delay(3000);
                DownloadProgressPanel.Visibility = Visibility.Collapsed;
                CancelDownloadButton.IsEnabled = false;
            }
        }
    }

    private void CancelDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadCts != null)
        {
            _downloadCts.Cancel();
            CancelDownloadButton.IsEnabled = false;
            DownloadStatusText.Text = "Canceling...";
        }
    }

    private async void NewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox { PlaceholderText = "Folder name", Width = 300 };
        var dialog = new ContentDialog
        {
            Title = "New Folder",
            Content = nameBox,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // A whitespace-only name is ignored like a cancel. Otherwise the trimmed name is created
        // in the current folder.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(nameBox.Text))
        {
            // A false result from the API shows an error dialog; the list is reloaded only on
            // success.
            if (await _apiService!.CreateFolderAsync(nameBox.Text.Trim(), _currentFolderId))
            {
                await LoadFilesAsync();
            }
            else
            {
                await ShowDialogAsync("Error", $"Could not create the folder '{nameBox.Text.Trim()}'.");
            }
        }
    }

    private async Task ShowDialogAsync(string title, string message)
    {
        await new ContentDialog { Title = title, Content = message, CloseButtonText = "OK", XamlRoot = XamlRoot }.ShowAsync();
    }

    /// <summary>Shows a long-running step in the upload panel, with an indeterminate bar.</summary>
    private void ShowProgress(string title, string message)
    {
        UploadStatusText.Text = $"{title}: {message}";
        UploadProgressBar.IsIndeterminate = true;
        UploadProgressPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Also resets the indeterminate mode set by ShowProgress or the drive-status handler.
    /// </summary>
    private void HideProgress()
    {
        UploadProgressPanel.Visibility = Visibility.Collapsed;
        UploadProgressBar.IsIndeterminate = false;
    }

    private void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        // Starts sharing for the row's item without awaiting it; any exception from that task is
        // not observed here.
        if (sender is Button button && button.DataContext is FileItem item)
        {
            _ = ShareFileInternalAsync(item);
        }
    }

    private async Task ShareFileFlowAsync(FileItem item)
    {
    }

    private void ShareInternalButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as ShareButton_Click, using a different sharing flow for the row's item.
        if (sender is Button button && button.DataContext is FileItem item)
        {
            _ = ShareInternalFlowAsync(item);
        }
    }
}
