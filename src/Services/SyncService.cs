using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Talrevel.Services;

/// <summary>Copies local folders, with all they hold, into the server's 'Sync' folder.</summary>
public class SyncService
{
    private readonly ApiService _api;

    public SyncService(ApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Uploads each known folder (Desktop, Documents, Pictures, Downloads) and each custom folder
    /// path into a folder of the same name under 'Sync' at the server's root, made where missing.
    /// A file already there with the same size is skipped, another one of that name is replaced.
    /// Hidden, system and inaccessible entries (Documents' "My Music" junction) are left out.
    /// Throws at the first file the server refuses.
    /// </summary>
    public async Task SyncFoldersAsync(IEnumerable<string>? knownFolders, IEnumerable<string> customFolders)
    {
        int syncId = await _api.EnsureFolderAsync(null, "Sync");
        foreach (var local in (knownFolders ?? Enumerable.Empty<string>()).Select(KnownFolderPath).Concat(customFolders))
        {
            await SyncFolderAsync(local, await _api.EnsureFolderAsync(syncId, Path.GetFileName(local.TrimEnd(Path.DirectorySeparatorChar))));
        }
    }

    private static string KnownFolderPath(string name) => name switch
    {
        "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Pictures" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        "Downloads" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        _ => throw new ArgumentException($"'{name}' is not a known folder.")
    };

    private async Task SyncFolderAsync(string local, int remoteId)
    {
        var remote = await _api.GetFilesAsync(remoteId);
        foreach (var file in new DirectoryInfo(local).EnumerateFiles("*", new EnumerationOptions()))
        {
            if (remote.Any(r => !r.IsFolderBool && r.Name == file.Name && r.Size == file.Length)) continue;
            var (success, message) = await _api.UploadFileAsync(file.FullName, remoteId, true);
            if (!success) throw new IOException($"{file.FullName}: {message}");
        }
        foreach (var folder in Directory.EnumerateDirectories(local, "*", new EnumerationOptions()))
        {
            await SyncFolderAsync(folder, await _api.EnsureFolderAsync(remoteId, Path.GetFileName(folder)));
        }
    }
}
