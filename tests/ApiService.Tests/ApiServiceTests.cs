using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Talrevel.Models;
using Talrevel.Services;
using Xunit;

namespace ApiService.Tests;

/// <summary>Each test gets its own storage server stand-in on 127.0.0.1 with an empty store.</summary>
public class ApiServiceTests : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "talrevel-test-" + Guid.NewGuid());
    private WebApplication _server = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        _server = StorageServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", _data });
        await _server.StartAsync();
        _url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_data, true);
    }

    private async Task<Talrevel.Services.ApiService> SignInAsync(string user)
    {
        var api = new Talrevel.Services.ApiService(_url);
        Assert.True(await api.LoginAsync(user, user + "-password"));
        return api;
    }

    private string LocalFile(string name, int size)
    {
        var path = Path.Combine(_data, name);
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task SignInRightAndWrongThenLogout()
    {
        var api = new Talrevel.Services.ApiService(_url);
        Assert.False(await api.LoginAsync("alice", "wrong"));
        Assert.False(api.IsLoggedIn);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetFilesAsync());

        Assert.True(await api.LoginAsync("alice", "alice-password"));
        Assert.True(api.IsLoggedIn);
        Assert.EndsWith("/", api.ServerUrl);
        await api.KeepAliveAsync();
        Assert.True(api.IsLoggedIn);

        await api.LogoutAsync();
        Assert.False(api.IsLoggedIn);
    }

    [Fact]
    public async Task CreateRenameMoveAndDeleteFolders()
    {
        var api = await SignInAsync("alice");
        Assert.True(await api.CreateFolderAsync("Docs", null));
        Assert.True(await api.CreateFolderAsync("Old", null));
        Assert.False(await api.CreateFolderAsync("docs", null));
        var root = await api.GetFilesAsync();
        var docs = root.Single(f => f.Name == "Docs");
        var old = root.Single(f => f.Name == "Old");
        Assert.True(docs.IsFolderBool);

        Assert.True(await api.RenameFileAsync(docs.Id, "Papers"));
        Assert.True(await api.MoveFileAsync(old.Id, docs.Id));
        Assert.False(await api.MoveFileAsync(docs.Id, old.Id));
        Assert.Equal("Papers", Assert.Single(await api.GetFilesAsync()).Name);
        Assert.Equal("Old", Assert.Single(await api.GetFilesAsync(docs.Id)).Name);

        Assert.Equal((true, "Deleted."), await api.DeleteFileAsync(docs.Id));
        Assert.Empty(await api.GetFilesAsync());
        var (success, message) = await api.DeleteFileAsync(old.Id);
        Assert.False(success);
        Assert.Equal("No such file.", message);
    }

    [Fact]
    public async Task UploadThenDownloadTheSameBytesWithProgress()
    {
        // Larger than the 30,000,000 bytes a server takes by default: a screen recording often is.
        var api = await SignInAsync("alice");
        var path = LocalFile("recording.mp4", 40_000_000);
        var reported = new List<double>();

        var result = await api.UploadFileAsync(path, null, progress: new SyncProgress(reported.Add));

        Assert.True(result.success);
        Assert.True(reported.Count > 1);
        Assert.Equal(1.0, reported[^1]);
        var item = Assert.Single(await api.GetFilesAsync());
        Assert.Equal(("recording.mp4", "38.15 MB"), (item.Name, item.DisplaySize));
        using var download = new MemoryStream();
        await (await api.DownloadFileStreamAsync(item.Id)).CopyToAsync(download);
        Assert.Equal(File.ReadAllBytes(path), download.ToArray());
    }

    [Fact]
    public async Task UploadOfAnExistingNameNeedsOverwrite()
    {
        var api = await SignInAsync("alice");
        Assert.True((await api.UploadFileAsync(LocalFile("notes.txt", 10), null)).success);
        var changed = LocalFile("notes.txt", 20);

        Assert.Equal((false, "A file named 'notes.txt' already exists."), await api.UploadFileAsync(changed, null));
        Assert.True((await api.UploadFileAsync(changed, null, true)).success);
        Assert.Equal(20, Assert.Single(await api.GetFilesAsync()).Size);
    }

    [Fact]
    public async Task UploadIntoAChosenFolderAndLocation()
    {
        var api = await SignInAsync("alice");
        await api.CreateFolderAsync("Screenshots", null);
        var folder = Assert.Single(await api.GetFilesAsync());
        var locations = await api.GetStorageLocationsAsync();
        api.StorageLocation = locations.Keys.Last();

        Assert.True((await api.UploadFileAsync(LocalFile("shot.jpg", 10), folder.Id)).success);
        Assert.Equal("shot.jpg", Assert.Single(await api.GetFilesAsync(folder.Id)).Name);

        api.StorageLocation = "nowhere";
        Assert.Equal((false, "No such storage location."), await api.UploadFileAsync(LocalFile("shot2.jpg", 10), null));
    }

    [Fact]
    public async Task StorageUsageCountsUploads()
    {
        var api = await SignInAsync("alice");
        var (used, quota, count, donated) = await api.GetStorageUsageAsync();
        Assert.Equal((0L, 0L), (used, count));

        await api.UploadFileAsync(LocalFile("a.bin", 1500), null);
        await api.UploadFileAsync(LocalFile("b.bin", 500), null);

        var after = await api.GetStorageUsageAsync();
        Assert.Equal((2000L, quota, 2L, donated), after);
        Assert.True(quota > 0 && donated > 0);
    }

    [Fact]
    public async Task ShareWithAUserAndAcceptIntoAFolderWithItsPassword()
    {
        var alice = await SignInAsync("alice");
        await alice.UploadFileAsync(LocalFile("report.pdf", 100), null);
        var file = Assert.Single(await alice.GetFilesAsync());
        var bobUser = Assert.Single(await alice.SearchUsersAsync("bo"));
        Assert.Equal("bob", bobUser.ToString());
        Assert.True(await alice.ShareFileInternalAsync(file.Id, bobUser.Id, "secret"));

        var bob = await SignInAsync("bob");
        await bob.CreateFolderAsync("Inbox", null);
        var inbox = Assert.Single(await bob.GetFilesAsync());
        var share = Assert.Single(await bob.GetSharedFilesAsync());
        Assert.Equal(("report.pdf", "alice", true), (share.Name, share.SharedBy, share.HasPassword));

        Assert.Equal((false, "The password is wrong.", true), await bob.AcceptShareAsync(share.ShareId, inbox.Id, "guess"));
        Assert.Equal((true, "Accepted.", false), await bob.AcceptShareAsync(share.ShareId, inbox.Id, "secret"));
        Assert.Equal("report.pdf", Assert.Single(await bob.GetFilesAsync(inbox.Id)).Name);
        Assert.Empty(await bob.GetSharedFilesAsync());
    }

    [Fact]
    public async Task ShareWithoutPasswordAcceptsIntoTheRoot()
    {
        var alice = await SignInAsync("alice");
        await alice.UploadFileAsync(LocalFile("song.mp3", 100), null);
        Assert.True(await alice.ShareFileInternalAsync(Assert.Single(await alice.GetFilesAsync()).Id, 2, ""));

        var bob = await SignInAsync("bob");
        var share = Assert.Single(await bob.GetSharedFilesAsync());
        Assert.False(share.HasPassword);
        Assert.True((await bob.AcceptShareAsync(share.ShareId, null, null)).success);
        Assert.Equal("song.mp3", Assert.Single(await bob.GetFilesAsync()).Name);
    }

    [Fact]
    public async Task CopyIntoAnotherUsersFolderPath()
    {
        var alice = await SignInAsync("alice");
        await alice.UploadFileAsync(LocalFile("plan.txt", 10), null);
        var file = Assert.Single(await alice.GetFilesAsync());

        var copy = await alice.ShareInternalAsync(file.Id, "2", "/Work/Plans");
        Assert.Equal("plan.txt", copy?.Name);
        Assert.Null(await alice.ShareInternalAsync(file.Id, "99", "/Work"));

        var bob = await SignInAsync("bob");
        var work = Assert.Single(await bob.GetFilesAsync());
        var plans = Assert.Single(await bob.GetFilesAsync(work.Id));
        Assert.Equal(copy!.Id, Assert.Single(await bob.GetFilesAsync(plans.Id)).Id);
    }

    [Fact]
    public async Task SyncCopiesAFolderTreeIntoSyncAndReplacesChangedFiles()
    {
        var api = await SignInAsync("alice");
        var local = Directory.CreateDirectory(Path.Combine(_data, "Projects")).FullName;
        Directory.CreateDirectory(Path.Combine(local, "Sub"));
        // Hidden, as Documents' "My Music" junction is on Windows: it is left out.
        Directory.CreateDirectory(Path.Combine(local, ".hidden"));
        File.WriteAllText(Path.Combine(local, ".hidden", "c.txt"), "three");
        File.WriteAllText(Path.Combine(local, "a.txt"), "one");
        File.WriteAllText(Path.Combine(local, "Sub", "b.txt"), "two");
        var sync = new SyncService(api);

        await sync.SyncFoldersAsync(null, new[] { local });
        File.WriteAllText(Path.Combine(local, "a.txt"), "changed");
        await sync.SyncFoldersAsync(null, new[] { local });

        var syncFolder = Assert.Single(await api.GetFilesAsync());
        Assert.Equal("Sync", syncFolder.Name);
        var projects = Assert.Single(await api.GetFilesAsync(syncFolder.Id));
        Assert.Equal("Projects", projects.Name);
        var items = await api.GetFilesAsync(projects.Id);
        Assert.Equal(new[] { "Sub", "a.txt" }, items.Select(i => i.Name));
        Assert.Equal(7, items[1].Size);
        Assert.Equal("b.txt", Assert.Single(await api.GetFilesAsync(items[0].Id)).Name);
    }

    /// <summary>Reports on the calling thread, so the list is complete when the upload returns.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
