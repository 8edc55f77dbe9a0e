using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Talrevel.Services;

/// <summary>Compares this program's version with the newest one the server names, and installs that one.</summary>
public class UpdateService
{
    private static readonly HttpClient Http = new();
    private readonly ApiService _api;

    public UpdateService(ApiService api)
    {
        _api = api;
    }

    public async Task<bool> CheckForUpdatesAsync()
    {
        var (latest, _) = await _api.GetLatestVersionAsync();
        return latest > (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
    }

    /// <summary>
    /// Downloads the new version's installer into the temp folder, starts it and closes the app so
    /// that it can be replaced; a failure is shown in a dialog instead.
    /// </summary>
    public async Task PerformUpdateAsync(XamlRoot xamlRoot)
    {
        try
        {
            var (_, url) = await _api.GetLatestVersionAsync();
            var address = new Uri(new Uri(_api.ServerUrl), url);
            var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(address.LocalPath));
            using (var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(installer);
                await response.Content.CopyToAsync(file);
            }
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Application.Current.Exit();
        }
        catch (Exception ex)
        {
            AppLog.Error("Update failed:", ex);
            await new ContentDialog { Title = "Update Failed", Content = ex.Message, CloseButtonText = "OK", XamlRoot = xamlRoot }.ShowAsync();
        }
    }
}
