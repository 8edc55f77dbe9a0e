/*
 * Builds one ApiService from the ServerUrl in appsettings.json and hands it to the sync and
 * virtual drive services, so all three share it; on launch it opens the main window with a frame
 * showing the login page.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talrevel.Services;
using Talrevel.Views;

namespace Talrevel;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // The server's address is the setting ServerUrl of appsettings.json beside the program.
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        // A missing settings file or a missing ServerUrl key throws here, stopping start-up.
        ApiService = new ApiService(settings.RootElement.GetProperty("ServerUrl").GetString()!);
        SyncService = new SyncService(ApiService);
        VirtualDriveService = new VirtualDriveService(ApiService);
    }

    public ApiService ApiService { get; }
    public SyncService SyncService { get; }
    public VirtualDriveService VirtualDriveService { get; }
    /// <summary>
    /// Null until OnLaunched sets it; the screenshot handler reads it to get the window handle.
    /// </summary>
    public Window MainWindow { get; private set; } = null!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var frame = new Frame();
        MainWindow = new Window { Title = "Talrevel", Content = frame };
        frame.Navigate(typeof(LoginPage));
        MainWindow.Activate();
    }
}
