// Stand-in for the storage server that the Talrevel client's ApiService talks to (the maker's server
// cannot be had). It answers exactly ApiService's calls with real state: accounts from settings.json
// (registration happens on the maker's site, which this does not rebuild), folders and files kept in
// memory with the files' bytes on disk, shares with optional passwords, storage used against each
// account's quota, the donation total and the latest client version, and a plain page where the
// client's Donate link leads (the maker's payment service is not rebuilt).
//
// Start: dotnet run --project stubs/StorageServer -- --urls http://127.0.0.1:5080 [--data <folder>]
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace StorageServer;

public record Account(int Id, string Username, string Password, long Quota);
public record Settings(List<Account> Accounts, Dictionary<string, string> Locations, double Donated, string LatestVersion, string UpdateFile);

public class Node
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int IsFolder { get; set; }
    public long Size { get; set; }
    public string UploadedAt { get; set; } = "";
    internal int OwnerId;
    internal int? ParentId;
    internal string? DiskPath;
}

public class Share
{
    internal int Id, FileId, FromId, ToId;
    internal string? Password;
    internal string SharedAt = "";
}

public record LoginRequest(string Username, string Password);
public record FolderRequest(string Name, int? ParentId);
public record RenameRequest(string Name);
public record MoveRequest(int FolderId);
public record ShareRequest(int UserId, string? Password);
public record CopyRequest(string UserId, string? Path);
public record AcceptRequest(int? FolderId, string? Password);

public static class Server
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Uploads are limited by each account's quota only, not by a request or form size.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = long.MaxValue);
        var app = builder.Build();
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")), json)!;
        var store = new Store(settings, builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "talrevel-storage"));

        IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);
        IResult Ok(string message) => Results.Json(new { message });

        // Every call but login needs the token that login answered, as "Authorization: Bearer <token>".
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/api/login")
            {
                var header = context.Request.Headers.Authorization.ToString();
                var account = header.StartsWith("Bearer ") ? store.Session(header[7..]) : null;
                if (account == null)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                context.Items["account"] = account;
            }
            await next();
        });
        Account Me(HttpContext context) => (Account)context.Items["account"]!;

        app.MapPost("/api/login", (LoginRequest r) =>
        {
            var token = store.Login(r.Username, r.Password);
            return token == null ? Results.Unauthorized() : Results.Json(new { token });
        });
        app.MapPost("/api/logout", (HttpContext c) => { store.Logout(c.Request.Headers.Authorization.ToString()[7..]); return Results.Ok(); });
        app.MapPost("/api/keepalive", () => Results.Ok());

        app.MapGet("/api/files", (HttpContext c, int? folderId) => store.List(Me(c).Id, folderId));
        app.MapPost("/api/folders", (HttpContext c, FolderRequest r) =>
            store.AddFolder(Me(c).Id, r.ParentId, r.Name) is { } error ? Fail(400, error) : Ok("Folder created."));
        app.MapPost("/api/files/{id:int}/rename", (HttpContext c, int id, RenameRequest r) =>
            store.Rename(Me(c).Id, id, r.Name) is { } error ? Fail(400, error) : Ok("Renamed."));
        app.MapDelete("/api/files/{id:int}", (HttpContext c, int id) =>
            store.Delete(Me(c).Id, id) is { } error ? Fail(404, error) : Ok("Deleted."));
        app.MapPost("/api/files/{id:int}/move", (HttpContext c, int id, MoveRequest r) =>
            store.Move(Me(c).Id, id, r.FolderId) is { } error ? Fail(400, error) : Ok("Moved."));
        app.MapPost("/api/files/upload", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null) return Fail(400, "No file was sent.");
            int? folderId = int.TryParse(form["folderId"], out var f) ? f : null;
            string location = form["location"].ToString() is { Length: > 0 } l ? l : settings.Locations.Keys.First();
            if (!settings.Locations.ContainsKey(location)) return Fail(400, "No such storage location.");
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(store.DataFolder, location)).FullName, Guid.NewGuid().ToString("N"));
            await using (var disk = File.Create(path)) await file.CopyToAsync(disk);
            var error = store.Upload(Me(c), folderId, file.FileName, path, form["overwrite"] == "true");
            return error == null ? Ok("Uploaded.") : Fail(400, error);
        });
        app.MapGet("/api/files/{id:int}/download", (HttpContext c, int id) =>
            store.Find(Me(c).Id, id) is { DiskPath: { } path } node
                ? Results.File(path, "application/octet-stream", node.Name)
                : Fail(404, "No such file."));

        app.MapGet("/api/storage", (HttpContext c) =>
            new { used = store.Used(Me(c).Id), quota = Me(c).Quota, fileCount = store.FileCount(Me(c).Id), donated = settings.Donated });
        app.MapGet("/api/locations", () => settings.Locations);
        app.MapGet("/api/users", (HttpContext c, string q) => settings.Accounts
            .Where(a => a.Id != Me(c).Id && a.Username.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(a => new { a.Id, a.Username }));

        app.MapGet("/api/shares", (HttpContext c) => store.SharesFor(Me(c).Id));
        app.MapPost("/api/files/{id:int}/share", (HttpContext c, int id, ShareRequest r) =>
            store.ShareWith(Me(c).Id, id, r.UserId, r.Password) is { } error ? Fail(400, error) : Ok("Shared."));
        app.MapPost("/api/shares/{id:int}/accept", (HttpContext c, int id, AcceptRequest r) =>
            store.Accept(Me(c), id, r.FolderId, r.Password) switch
            {
                null => Ok("Accepted."),
                Store.WrongPassword => Fail(403, Store.WrongPassword),
                var error => Fail(400, error)
            });
        app.MapPost("/api/files/{id:int}/copy", (HttpContext c, int id, CopyRequest r) =>
            store.CopyTo(Me(c).Id, id, r.UserId, r.Path ?? "") is { } copy ? Results.Json(copy) : Fail(400, "The file could not be copied."));

        app.MapGet("/api/version", () => new { version = settings.LatestVersion, url = "update/" + settings.UpdateFile });
        app.MapGet("/update/{name}", (string name) =>
            name == settings.UpdateFile && File.Exists(Path.Combine(store.DataFolder, name))
                ? Results.File(Path.Combine(store.DataFolder, name), "application/octet-stream", name)
                : Results.NotFound());
        // Donations go to the maker's payment service, which this stand-in does not rebuild.
        app.MapGet("/donation.php", () => Results.Content(
            "<html><body><h1>Donate</h1><p>Donations are taken by the maker's payment service, which this stand-in does not rebuild: it takes nothing.</p></body></html>",
            "text/html"));
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}

/// <summary>The server's state; every member takes the lock, so requests can run at once.</summary>
public class Store
{
    public const string WrongPassword = "The password is wrong.";
    private readonly Settings _settings;
    private readonly Dictionary<string, (int accountId, DateTime lastSeen)> _sessions = new();
    private readonly List<Node> _nodes = new();
    private readonly List<Share> _shares = new();
    private readonly object _lock = new();
    private int _nextId = 1;

    public Store(Settings settings, string dataFolder)
    {
        _settings = settings;
        DataFolder = Directory.CreateDirectory(dataFolder).FullName;
    }

    public string DataFolder { get; }

    /// <summary>Sessions end after 30 minutes without a call; the client pings every 5.</summary>
    public Account? Session(string token)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(token, out var s) || DateTime.UtcNow - s.lastSeen > TimeSpan.FromMinutes(30)) return null;
            _sessions[token] = (s.accountId, DateTime.UtcNow);
            return _settings.Accounts.First(a => a.Id == s.accountId);
        }
    }

    public string? Login(string username, string password)
    {
        var account = _settings.Accounts.FirstOrDefault(a => a.Username == username && a.Password == password);
        if (account == null) return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_lock) _sessions[token] = (account.Id, DateTime.UtcNow);
        return token;
    }

    public void Logout(string token)
    {
        lock (_lock) _sessions.Remove(token);
    }

    public Node? Find(int ownerId, int id)
    {
        lock (_lock) return _nodes.FirstOrDefault(n => n.Id == id && n.OwnerId == ownerId);
    }

    public List<Node> List(int ownerId, int? folderId)
    {
        lock (_lock) return _nodes.Where(n => n.OwnerId == ownerId && n.ParentId == folderId).OrderByDescending(n => n.IsFolder).ThenBy(n => n.Name).ToList();
    }

    public long Used(int ownerId)
    {
        lock (_lock) return _nodes.Where(n => n.OwnerId == ownerId).Sum(n => n.Size);
    }

    public int FileCount(int ownerId)
    {
        lock (_lock) return _nodes.Count(n => n.OwnerId == ownerId && n.IsFolder == 0);
    }

    private bool IsFolder(int ownerId, int? folderId) => folderId == null || Find(ownerId, folderId.Value)?.IsFolder == 1;

    private Node? Sibling(int ownerId, int? parentId, string name) =>
        _nodes.FirstOrDefault(n => n.OwnerId == ownerId && n.ParentId == parentId && n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private Node Add(int ownerId, int? parentId, string name, int isFolder, long size)
    {
        var node = new Node { Id = _nextId++, OwnerId = ownerId, ParentId = parentId, Name = name, IsFolder = isFolder, Size = size, UploadedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        _nodes.Add(node);
        return node;
    }

    public string? AddFolder(int ownerId, int? parentId, string name)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(name) || !IsFolder(ownerId, parentId)) return "No such folder.";
            if (Sibling(ownerId, parentId, name) != null) return $"'{name}' already exists.";
            Add(ownerId, parentId, name, 1, 0);
            return null;
        }
    }

    public string? Rename(int ownerId, int id, string name)
    {
        lock (_lock)
        {
            var node = Find(ownerId, id);
            if (node == null || string.IsNullOrWhiteSpace(name)) return "No such file.";
            if (Sibling(ownerId, node.ParentId, name) is { } other && other != node) return $"'{name}' already exists.";
            node.Name = name;
            return null;
        }
    }

    public string? Delete(int ownerId, int id)
    {
        lock (_lock)
        {
            var node = Find(ownerId, id);
            if (node == null) return "No such file.";
            foreach (var child in _nodes.Where(n => n.ParentId == id && n.OwnerId == ownerId).ToList()) Delete(ownerId, child.Id);
            if (node.DiskPath != null) File.Delete(node.DiskPath);
            _nodes.Remove(node);
            _shares.RemoveAll(s => s.FileId == id);
            return null;
        }
    }

    public string? Move(int ownerId, int id, int folderId)
    {
        lock (_lock)
        {
            var node = Find(ownerId, id);
            if (node == null || !IsFolder(ownerId, folderId)) return "No such file or folder.";
            for (int? f = folderId; f != null; f = Find(ownerId, f.Value)?.ParentId)
            {
                if (f == id) return "A folder cannot move into itself.";
            }
            if (Sibling(ownerId, folderId, node.Name) != null) return $"'{node.Name}' already exists there.";
            node.ParentId = folderId;
            return null;
        }
    }

    /// <summary>Takes a file the request wrote to disk into a folder, or deletes it and says why not.</summary>
    public string? Upload(Account account, int? folderId, string name, string path, bool overwrite)
    {
        lock (_lock) return AddFile(account, folderId, name, path, overwrite);
    }

    /// <summary>Takes a file written to disk into a folder; when it cannot go there, deletes it and says why.</summary>
    private string? AddFile(Account account, int? folderId, string name, string path, bool overwrite)
    {
        long size = new FileInfo(path).Length;
        var existing = Sibling(account.Id, folderId, name);
        string? error = !IsFolder(account.Id, folderId) ? "No such folder."
            : existing != null && (!overwrite || existing.IsFolder == 1) ? $"A file named '{name}' already exists."
            : account.Quota > 0 && Used(account.Id) - (existing?.Size ?? 0) + size > account.Quota ? "Not enough storage space left."
            : null;
        if (error != null)
        {
            File.Delete(path);
            return error;
        }
        if (existing != null) Delete(account.Id, existing.Id);
        Add(account.Id, folderId, name, 0, size).DiskPath = path;
        return null;
    }

    public string? ShareWith(int ownerId, int fileId, int userId, string? password)
    {
        lock (_lock)
        {
            if (Find(ownerId, fileId) is not { IsFolder: 0 } || userId == ownerId || _settings.Accounts.All(a => a.Id != userId)) return "No such file or user.";
            _shares.Add(new Share { Id = _nextId++, FileId = fileId, FromId = ownerId, ToId = userId, Password = password, SharedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
            return null;
        }
    }

    public List<object> SharesFor(int userId)
    {
        lock (_lock)
        {
            return _shares.Where(s => s.ToId == userId).Select(s => (s, file: _nodes.First(n => n.Id == s.FileId)))
                .Select(x => (object)new
                {
                    x.file.Id, x.file.Name, x.file.IsFolder, x.file.Size, x.file.UploadedAt, ShareId = x.s.Id,
                    SharedBy = _settings.Accounts.First(a => a.Id == x.s.FromId).Username, x.s.SharedAt, HasPassword = x.s.Password != null
                }).ToList();
        }
    }

    public string? Accept(Account account, int shareId, int? folderId, string? password)
    {
        lock (_lock)
        {
            var share = _shares.FirstOrDefault(s => s.Id == shareId && s.ToId == account.Id);
            if (share == null) return "No such share.";
            if (share.Password != null && share.Password != password) return WrongPassword;
            var error = CopyFile(_nodes.First(n => n.Id == share.FileId), account, folderId);
            if (error == null) _shares.Remove(share);
            return error;
        }
    }

    private string? CopyFile(Node file, Account to, int? folderId)
    {
        var path = Path.Combine(Path.GetDirectoryName(file.DiskPath)!, Guid.NewGuid().ToString("N"));
        File.Copy(file.DiskPath!, path);
        return AddFile(to, folderId, file.Name, path, false);
    }

    /// <summary>Copies a file into a folder path ("/A/B", made where missing) of another user; null when it cannot.</summary>
    public Node? CopyTo(int ownerId, int fileId, string userId, string folderPath)
    {
        lock (_lock)
        {
            var file = Find(ownerId, fileId);
            var to = _settings.Accounts.FirstOrDefault(a => a.Id.ToString() == userId.Trim());
            if (file is not { IsFolder: 0 } || to == null) return null;
            int? folderId = null;
            foreach (var name in folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var folder = Sibling(to.Id, folderId, name) ?? Add(to.Id, folderId, name, 1, 0);
                if (folder.IsFolder == 0) return null;
                folderId = folder.Id;
            }
            return CopyFile(file, to, folderId) == null ? Sibling(to.Id, folderId, file.Name) : null;
        }
    }
}
