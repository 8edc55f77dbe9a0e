using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talrevel.Models;

namespace Talrevel.Services;

/// <summary>
/// The client's calls to the storage server at <see cref="ServerUrl"/>. Every call after
/// <see cref="LoginAsync"/> carries the session token the server answered.
/// </summary>
public class ApiService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    /// <param name="serverUrl">The server's root address, e.g. "http://127.0.0.1:5080/".</param>
    public ApiService(string serverUrl)
    {
        ServerUrl = serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/";
        _http = new HttpClient { BaseAddress = new Uri(ServerUrl), Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>The server's root address; it ends in '/'.</summary>
    public string ServerUrl { get; }

    public bool IsLoggedIn => _http.DefaultRequestHeaders.Authorization != null;

    /// <summary>The storage location (a key of <see cref="GetStorageLocationsAsync"/>) that uploads go to; null for the server's default.</summary>
    public string? StorageLocation { get; set; }

    /// <summary>False for a wrong user name or password; throws when the server cannot be reached.</summary>
    public async Task<bool> LoginAsync(string username, string password)
    {
        var response = await _http.PostAsJsonAsync("api/login", new { username, password }, Json);
        if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>(Json)).GetProperty("token").GetString();
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return true;
    }

    public async Task LogoutAsync()
    {
        try
        {
            await _http.PostAsync("api/logout", null);
        }
        finally
        {
            _http.DefaultRequestHeaders.Authorization = null;
        }
    }

    /// <summary>Keeps the session open; a session the server no longer knows signs the client out.</summary>
    public async Task KeepAliveAsync()
    {
        var response = await _http.PostAsync("api/keepalive", null);
        if (response.StatusCode == HttpStatusCode.Unauthorized) _http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>The files and folders in a folder; null for the root.</summary>
    public async Task<List<FileItem>> GetFilesAsync(int? folderId = null)
    {
        return await GetAsync<List<FileItem>>("api/files" + (folderId.HasValue ? "?folderId=" + folderId : ""));
    }

    public async Task<bool> CreateFolderAsync(string name, int? parentId)
    {
        return (await _http.PostAsJsonAsync("api/folders", new { name, parentId }, Json)).IsSuccessStatusCode;
    }

    /// <summary>The id of the folder of that name in a parent (null: the root), made when missing.</summary>
    public async Task<int> EnsureFolderAsync(int? parentId, string name)
    {
        var existing = (await GetFilesAsync(parentId)).FirstOrDefault(f => f.IsFolderBool && f.Name == name);
        if (existing != null) return existing.Id;
        if (!await CreateFolderAsync(name, parentId)) throw new IOException($"The folder '{name}' could not be made on the server.");
        return (await GetFilesAsync(parentId)).First(f => f.IsFolderBool && f.Name == name).Id;
    }

    public async Task<bool> RenameFileAsync(int fileId, string newName)
    {
        return (await _http.PostAsJsonAsync($"api/files/{fileId}/rename", new { name = newName }, Json)).IsSuccessStatusCode;
    }

    /// <summary>Deletes a file, or a folder with all it holds.</summary>
    public async Task<(bool success, string message)> DeleteFileAsync(int fileId)
    {
        return await ResultAsync(await _http.DeleteAsync($"api/files/{fileId}"));
    }

    public async Task<bool> MoveFileAsync(int fileId, int targetFolderId)
    {
        return (await _http.PostAsJsonAsync($"api/files/{fileId}/move", new { folderId = targetFolderId }, Json)).IsSuccessStatusCode;
    }

    /// <summary>
    /// Uploads a local file into a folder (null: the root) at <see cref="StorageLocation"/>. A file of
    /// the same name is replaced only when <paramref name="overwrite"/> is set; otherwise the server
    /// refuses it. Progress runs from 0 to 1.
    /// </summary>
    public async Task<(bool success, string message)> UploadFileAsync(string filePath, int? folderId, bool overwrite = false,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var file = File.OpenRead(filePath);
        using var form = new MultipartFormDataContent
        {
            { new ProgressContent(file, progress, cancellationToken), "file", Path.GetFileName(filePath) },
            { new StringContent(overwrite ? "true" : "false"), "overwrite" }
        };
        if (folderId.HasValue) form.Add(new StringContent(folderId.Value.ToString()), "folderId");
        if (StorageLocation != null) form.Add(new StringContent(StorageLocation), "location");
        return await ResultAsync(await _http.PostAsync("api/files/upload", form, cancellationToken));
    }

    /// <summary>The body of a file being downloaded; its headers carry the length when the server sends it.</summary>
    public async Task<HttpContent> OpenDownloadAsync(int fileId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/files/{fileId}/download", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return response.Content;
    }

    public async Task<Stream> DownloadFileStreamAsync(int fileId)
    {
        return await (await OpenDownloadAsync(fileId)).ReadAsStreamAsync();
    }

    /// <summary>Bytes used, the quota in bytes (0: unlimited), the number of files, and the donations so far in dollars.</summary>
    public async Task<(long used, long quota, long fileCount, double donated)> GetStorageUsageAsync()
    {
        var usage = await GetAsync<JsonElement>("api/storage");
        return (usage.GetProperty("used").GetInt64(), usage.GetProperty("quota").GetInt64(),
            usage.GetProperty("fileCount").GetInt64(), usage.GetProperty("donated").GetDouble());
    }

    /// <summary>The places the server can store uploads in: key, then the name to show.</summary>
    public async Task<Dictionary<string, string>> GetStorageLocationsAsync()
    {
        return await GetAsync<Dictionary<string, string>>("api/locations");
    }

    /// <summary>The shares other users sent the signed-in user that are not accepted yet.</summary>
    public async Task<List<SharedFile>> GetSharedFilesAsync()
    {
        return await GetAsync<List<SharedFile>>("api/shares");
    }

    public async Task<List<User>> SearchUsersAsync(string query)
    {
        return await GetAsync<List<User>>("api/users?q=" + Uri.EscapeDataString(query));
    }

    /// <summary>Offers a file to another user, who accepts it with the password when one is given.</summary>
    public async Task<bool> ShareFileInternalAsync(int fileId, int userId, string? password)
    {
        var body = new { userId, password = string.IsNullOrEmpty(password) ? null : password };
        return (await _http.PostAsJsonAsync($"api/files/{fileId}/share", body, Json)).IsSuccessStatusCode;
    }

    /// <summary>Copies a file straight into a folder path ("/A/B") of another user's files; null when that fails.</summary>
    public async Task<FileItem?> ShareInternalAsync(int fileId, string targetUserId, string targetPath)
    {
        var response = await _http.PostAsJsonAsync($"api/files/{fileId}/copy", new { userId = targetUserId, path = targetPath }, Json);
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<FileItem>(Json) : null;
    }

    /// <summary>Accepts a share into a folder (null: the root); isPasswordError tells a wrong or missing password apart.</summary>
    public async Task<(bool success, string message, bool isPasswordError)> AcceptShareAsync(int shareId, int? folderId, string? password)
    {
        var response = await _http.PostAsJsonAsync($"api/shares/{shareId}/accept", new { folderId, password }, Json);
        var (success, message) = await ResultAsync(response);
        return (success, message, response.StatusCode == HttpStatusCode.Forbidden);
    }

    /// <summary>The newest client version and where to download it.</summary>
    public async Task<(Version version, string url)> GetLatestVersionAsync()
    {
        var latest = await GetAsync<JsonElement>("api/version");
        return (Version.Parse(latest.GetProperty("version").GetString()!), latest.GetProperty("url").GetString()!);
    }

    // Drive modes of the page's drive switch: the local mode maps Z: to the local folder
    // Talrevel in the user's profile, the network mode maps Z: to the server's WebDAV folder
    // "dav/" through Windows' WebDAV client.
    private const string DriveLetter = "Z:";

    public Task MountLocalDriveAsync()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Talrevel"));
        return RunAsync("subst", $"{DriveLetter} \"{folder.FullName}\"");
    }

    public Task UnmountLocalDriveAsync() => RunAsync("subst", $"{DriveLetter} /D");

    public Task StartVirtualDriveAsync() => RunAsync("sc", "start WebClient");

    public Task MountWebDavDriveAsync() => RunAsync("net", $"use {DriveLetter} {ServerUrl}dav/ /persistent:no");

    public Task StopVirtualDriveAsync() => RunAsync("net", $"use {DriveLetter} /delete /y");

    private static async Task RunAsync(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { CreateNoWindow = true, UseShellExecute = false })!;
        await process.WaitForExitAsync();
    }

    private async Task<T> GetAsync<T>(string path)
    {
        var response = await _http.GetAsync(path);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>Success and the server's message ({"message": ...}), or the status when it sent none.</summary>
    private static async Task<(bool, string)> ResultAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        string message = response.ReasonPhrase ?? response.StatusCode.ToString();
        if (text.StartsWith('{') && JsonDocument.Parse(text).RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
        return (response.IsSuccessStatusCode, message);
    }

    /// <summary>A request body read from a stream that reports how much of it was sent.</summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _source;
        private readonly IProgress<double>? _progress;
        private readonly CancellationToken _cancellationToken;

        public ProgressContent(Stream source, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            _source = source;
            _progress = progress;
            _cancellationToken = cancellationToken;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await _source.ReadAsync(buffer, _cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), _cancellationToken);
                sent += read;
                _progress?.Report((double)sent / _source.Length);
            }
            if (_source.Length == 0) _progress?.Report(1);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _source.Length;
            return true;
        }
    }
}
