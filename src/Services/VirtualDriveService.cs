using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Talrevel.Models;
using Windows.Storage;

namespace Talrevel.Services;

/// <summary>
/// Transfers files for the page, and the virtual drive: a local copy of the user's files in
/// Talrevel\Drive of the local application data, shown as a drive letter (as subst does). Files and
/// folders made, changed, renamed or deleted on the drive go to the server, and each such change
/// raises <see cref="DriveChanged"/>.
/// </summary>
public class VirtualDriveService
{
    private const uint DDD_REMOVE_DEFINITION = 2, DDD_EXACT_MATCH_ON_REMOVE = 4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DefineDosDevice(uint flags, string deviceName, string targetPath);

    private readonly ApiService _api;
    private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talrevel", "Drive");
    private readonly SemaphoreSlim _busy = new(1, 1);
    private FileSystemWatcher? _watcher;

    public VirtualDriveService(ApiService api)
    {
        _api = api;
    }

    /// <summary>Raised, off the UI thread, after a change on the drive reached the server.</summary>
    public event EventHandler? DriveChanged;

    /// <summary>What the drive is sending to the server now, or "Idle".</summary>
    public event EventHandler<string>? OperationStatusChanged;

    /// <summary>Downloads a file into its own folder under the temp folder, reporting the percentage done.</summary>
    public async Task<StorageFile> DownloadFileToTempAsync(int fileId, string name, IProgress<string> progress)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Talrevel", fileId.ToString())).FullName, name);
        var (source, length) = await DownloadFileStreamAsync(fileId, name);
        await using (source)
        await using (var file = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (length > 0) progress.Report($"Opening: {name} ({done * 100 / length}%)");
            }
        }
        return await StorageFile.GetFileFromPathAsync(path);
    }

    /// <summary>The file's content and its length in bytes (0 when the server does not say).</summary>
    public async Task<(Stream stream, long contentLength)> DownloadFileStreamAsync(int fileId, string name)
    {
        AppLog.Info($"Downloading {name} ({fileId})");
        var content = await _api.OpenDownloadAsync(fileId);
        return (await content.ReadAsStreamAsync(), content.Headers.ContentLength ?? 0);
    }

    /// <summary>Uploads a file into a folder (null: the root); throws with the server's message when it refuses it.</summary>
    public async Task UploadFileAsync(StorageFile file, int? folderId, IProgress<double> progress, CancellationToken cancellationToken, IProgress<string> status)
    {
        status.Report($"Uploading {file.Name}...");
        var (success, message) = await _api.UploadFileAsync(file.Path, folderId, false, progress, cancellationToken);
        if (!success) throw new IOException(message);
        await RefreshDriveContentAsync(folderId);
    }

    /// <summary>The page deleted an item on the server: its copy leaves the drive too.</summary>
    public void NotifyItemDeleted(string name, int? folderId)
    {
        if (_watcher == null) return;
        _ = Task.Run(async () =>
        {
            var path = Path.Combine(await LocalFolderAsync(folderId) ?? _root, name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        });
    }

    /// <summary>
    /// Brings the server's files of a folder (null: all) onto the mounted drive: missing folders are
    /// made and files missing or of another size downloaded. Files only on the drive stay.
    /// </summary>
    public async Task RefreshDriveContentAsync(int? folderId)
    {
        if (_watcher == null) return;
        var local = await LocalFolderAsync(folderId);
        if (local != null) await MirrorAsync(folderId, local);
    }

    /// <summary>Maps the drive letter to the drive's folder and starts sending its changes; false when the letter is taken.</summary>
    public Task<bool> MountDriveAsync(char letter)
    {
        Directory.CreateDirectory(_root);
        if (Directory.Exists($"{letter}:\\") || !DefineDosDevice(0, $"{letter}:", _root)) return Task.FromResult(false);
        _watcher = new FileSystemWatcher(_root) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
        _watcher.Created += (_, e) => _ = SendAsync(e.FullPath, () => PutAsync(e.FullPath));
        _watcher.Changed += (_, e) => _ = SendAsync(e.FullPath, () => PutAsync(e.FullPath));
        _watcher.Deleted += (_, e) => _ = SendAsync(e.FullPath, () => DeleteAsync(e.FullPath));
        _watcher.Renamed += (_, e) => _ = SendAsync(e.FullPath, () => RenameAsync(e.OldFullPath, e.FullPath));
        _watcher.EnableRaisingEvents = true;
        return Task.FromResult(true);
    }

    public Task UnmountDriveAsync(char letter)
    {
        _watcher?.Dispose();
        _watcher = null;
        DefineDosDevice(DDD_REMOVE_DEFINITION | DDD_EXACT_MATCH_ON_REMOVE, $"{letter}:", _root);
        return Task.CompletedTask;
    }

    private async Task MirrorAsync(int? folderId, string local)
    {
        Directory.CreateDirectory(local);
        foreach (var item in await _api.GetFilesAsync(folderId))
        {
            var path = Path.Combine(local, item.Name);
            if (item.IsFolderBool)
            {
                await MirrorAsync(item.Id, path);
            }
            else if (!File.Exists(path) || new FileInfo(path).Length != item.Size)
            {
                var content = await _api.OpenDownloadAsync(item.Id);
                await using var file = File.Create(path);
                await content.CopyToAsync(file);
            }
        }
    }

    /// <summary>The drive's folder for a server folder (null: the drive's root), or null when the server has no such folder.</summary>
    private async Task<string?> LocalFolderAsync(int? folderId, int? parentId = null, string? parentPath = null)
    {
        parentPath ??= _root;
        if (folderId == null) return parentPath;
        foreach (var folder in (await _api.GetFilesAsync(parentId)).Where(f => f.IsFolderBool))
        {
            var path = Path.Combine(parentPath, folder.Name);
            if (folder.Id == folderId) return path;
            if (await LocalFolderAsync(folderId, folder.Id, path) is { } found) return found;
        }
        return null;
    }

    /// <summary>The server's item for a path on the drive, with the id of its folder (null: the root); creates missing folders on the way when asked.</summary>
    private async Task<(int? folderId, FileItem? item)> RemoteAsync(string path, bool createFolders)
    {
        int? folderId = null;
        var parts = Path.GetRelativePath(_root, path).Split(Path.DirectorySeparatorChar);
        foreach (var name in parts[..^1])
        {
            if (createFolders)
            {
                folderId = await _api.EnsureFolderAsync(folderId, name);
                continue;
            }
            var folder = (await _api.GetFilesAsync(folderId)).FirstOrDefault(f => f.IsFolderBool && f.Name == name);
            if (folder == null) return (null, null);
            folderId = folder.Id;
        }
        return (folderId, (await _api.GetFilesAsync(folderId)).FirstOrDefault(f => f.Name == parts[^1]));
    }

    /// <summary>Runs one change at a time, reporting it while it runs; a failed change is logged.</summary>
    private async Task SendAsync(string path, Func<Task<bool>> change)
    {
        await _busy.WaitAsync();
        try
        {
            OperationStatusChanged?.Invoke(this, $"Drive: {Path.GetFileName(path)}");
            if (await change()) DriveChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppLog.Error($"Drive change of {path} failed:", ex);
        }
        finally
        {
            OperationStatusChanged?.Invoke(this, "Idle");
            _busy.Release();
        }
    }

    /// <summary>A folder or file made or written on the drive. A file is sent once nothing writes it any more, unless the server has it at that size already.</summary>
    private async Task<bool> PutAsync(string path)
    {
        if (Directory.Exists(path))
        {
            var (parentId, existing) = await RemoteAsync(path, true);
            return existing == null && await _api.CreateFolderAsync(Path.GetFileName(path), parentId);
        }
        for (int tries = 0; ; tries++)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) break;
            }
            catch (IOException) when (tries < 60 && File.Exists(path))
            {
                await Task.Delay(500);
            }
        }
        var (folderId, item) = await RemoteAsync(path, true);
        if (item != null && item.Size == new FileInfo(path).Length) return false;
        var (success, message) = await _api.UploadFileAsync(path, folderId, true);
        if (!success) throw new IOException(message);
        return true;
    }

    private async Task<bool> DeleteAsync(string path)
    {
        var (_, item) = await RemoteAsync(path, false);
        return item != null && (await _api.DeleteFileAsync(item.Id)).success;
    }

    private async Task<bool> RenameAsync(string oldPath, string newPath)
    {
        var (_, item) = await RemoteAsync(oldPath, false);
        if (item == null) return await PutAsync(newPath);
        return await _api.RenameFileAsync(item.Id, Path.GetFileName(newPath));
    }
}
