/*
 * Runs the real Updater against a loopback TestUpdateServer, starting and ending each test with no
 * install folder. The tests cover legacy and split installs, refused manifests, the retry after a
 * hash mismatch, and zip entries that escape the folder. The server swaps AppConfig's URL and key,
 * so these classes share a collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace TorroVo.Tests;

/// <summary>Changes AppConfig and the install folder: every such class joins this collection.</summary>
[CollectionDefinition("AppConfig")]
public sealed class AppConfigCollection { }

/// <summary>
/// Tests in one collection never run in parallel, which keeps the AppConfig swaps and folder
/// deletions from colliding.
/// </summary>
[Collection("AppConfig")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server and its own
    /// AppConfig redirection.
    /// </summary>
    private readonly TestUpdateServer _server = new();

    public UpdaterTests()
    {
        // Deleting any leftover install makes the first run a fresh install instead of reading an
        // old version.txt.
        if (Directory.Exists(AppConfig.InstallDir)) Directory.Delete(AppConfig.InstallDir, true);
    }

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(AppConfig.InstallDir)) Directory.Delete(AppConfig.InstallDir, true);
    }

    /// <summary>
    /// A Progress with no handler, because these tests ignore status reports.
    /// </summary>
    private static Task<UpdateResult> RunAsync() => new Updater(new Progress<UpdateProgress>()).RunAsync();

    private static string Installed(string name) => File.ReadAllText(Path.Combine(AppConfig.InstallDir, name));

    [Fact]
    public async Task Legacy_payload_installs_then_an_up_to_date_check_downloads_nothing()
    {
        _server.PublishLegacy("1.0.0", TestUpdateServer.Zip(("MeldaTix.exe", "v1"), ("data/a.txt", "a")));

        var first = await RunAsync();
        Assert.True(first.Updated);
        Assert.Equal(Path.Combine(AppConfig.InstallDir, "MeldaTix.exe"), first.AppExePath);
        Assert.Equal("v1", Installed("MeldaTix.exe"));
        Assert.Equal("a", Installed("data/a.txt"));
        Assert.Equal("1.0.0", Installed("version.txt"));
        Assert.Contains("Güncelleme tamamlandı → 1.0.0", File.ReadAllText(AppConfig.LogFile));

        // Clearing the recorded requests leaves only the second run's requests for the exact
        // comparison below.
        while (_server.Requests.TryDequeue(out _)) { }
        var second = await RunAsync();
        Assert.False(second.Updated);
        Assert.Equal("1.0.0", second.Version);
        // An up-to-date check fetches only the manifest and its signature, never the payload.
        Assert.Equal(new[] { "/manifest.json", "/manifest.json.sig" }, _server.Requests.ToArray());
    }

    [Fact]
    public async Task Split_mode_installs_runtime_only_when_its_version_changes()
    {
        // Both zips hold MeldaTix.exe. The asserts below expect the app zip's copy ("v1") rather
        // than "from runtime", so the app package must be applied after the runtime.
        void Publish(string version, string exe)
        {
            var app = TestUpdateServer.Zip(("MeldaTix.exe", exe));
            var rt = TestUpdateServer.Zip(("runtime/core.dll", "rt"), ("MeldaTix.exe", "from runtime"));
            _server.Files["/app.zip"] = app;
            _server.Files["/runtime.zip"] = rt;
            _server.PublishManifest(new
            {
                Version = version,
                App = new { Url = "app.zip", Sha256 = TestUpdateServer.Sha256(app), Size = app.Length },
                Runtime = new { Url = "runtime.zip", Sha256 = TestUpdateServer.Sha256(rt), Size = rt.Length, Version = "rt-1" },
            });
        }

        Publish("1.0.0", "v1");
        Assert.True((await RunAsync()).Updated);
        Assert.Equal("v1", Installed("MeldaTix.exe"));
        Assert.Equal("rt", Installed("runtime/core.dll"));
        // runtime.txt records the installed runtime version, "rt-1" here.
        Assert.Equal("rt-1", Installed("runtime.txt"));

        Publish("1.1.0", "v2");
        while (_server.Requests.TryDequeue(out _)) { }
        Assert.True((await RunAsync()).Updated);
        Assert.Equal("v2", Installed("MeldaTix.exe"));
        Assert.Equal("1.1.0", Installed("version.txt"));
        Assert.Contains("/app.zip", _server.Requests);
        // The runtime version is still "rt-1" in 1.1.0, so only app.zip is downloaded.
        Assert.DoesNotContain("/runtime.zip", _server.Requests);
    }

    [Theory]
    [InlineData("forged signature")]
    [InlineData("no signature")]
    [InlineData("no version")]
    [InlineData("no SHA-256")]
    public async Task Bad_manifests_are_refused_and_nothing_is_installed(string fault)
    {
        var zip = TestUpdateServer.Zip(("MeldaTix.exe", "v1"));
        _server.Files["/payload.zip"] = zip;
        // Each fault blanks one field: an empty version or an empty hash.
        var manifest = new { Version = fault == "no version" ? "" : "1.0.0", PayloadUrl = "payload.zip", PayloadSha256 = fault == "no SHA-256" ? "" : TestUpdateServer.Sha256(zip) };
        using var forger = new RSACryptoServiceProvider(1024);
        _server.PublishManifest(manifest, fault == "forged signature" ? forger : null);
        if (fault == "no signature") _server.Files.TryRemove("/manifest.json.sig", out _);

        var ex = await Assert.ThrowsAnyAsync<Exception>(RunAsync);
        // A missing version is expected to throw InvalidDataException. A forged signature, a
        // missing signature or a missing hash is expected to throw SecurityException.
        Assert.IsType(fault == "no version" ? typeof(InvalidDataException) : typeof(SecurityException), ex);
        // A refused manifest must leave no exe behind, since the folder started empty.
        Assert.False(File.Exists(Path.Combine(AppConfig.InstallDir, "MeldaTix.exe")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_hash_mismatch_is_fetched_once_more_with_a_cache_bust(bool retryServesTheRightZip)
    {
        var zip = TestUpdateServer.Zip(("MeldaTix.exe", "v1"));
        _server.PublishLegacy("1.0.0", zip);
        var sha = TestUpdateServer.Sha256(zip);
        var stale = TestUpdateServer.Zip(("MeldaTix.exe", "stale"));
        _server.Files["/payload.zip"] = stale;
        // The retry asks for the same path with "?cb=" plus the expected hash. The test server
        // prefers an exact path-with-query match, so the retry can be served different bytes.
        _server.Files["/payload.zip?cb=" + sha] = retryServesTheRightZip ? zip : stale;

        if (retryServesTheRightZip)
            Assert.Equal("v1", File.ReadAllText((await RunAsync()).AppExePath));
        else
            await Assert.ThrowsAsync<SecurityException>(RunAsync);
        // Both cases make exactly two payload requests, so a second mismatch fails instead of
        // retrying again.
        Assert.Equal(new[] { "/payload.zip", "/payload.zip?cb=" + sha }, _server.Requests.Where(r => r.StartsWith("/payload")).ToArray());
    }

    [Fact]
    public async Task A_zip_entry_escaping_its_folder_is_refused_and_the_install_stays()
    {
        _server.PublishLegacy("1.0.0", TestUpdateServer.Zip(("MeldaTix.exe", "v1")));
        await RunAsync();

        // The entry "../escaped.txt" would land beside the install folder if it were extracted.
        _server.PublishLegacy("2.0.0", TestUpdateServer.Zip(("MeldaTix.exe", "v2"), ("../escaped.txt", "x")));
        await Assert.ThrowsAsync<SecurityException>(RunAsync);
        // A refused update keeps the earlier exe and version.txt intact.
        Assert.Equal("v1", Installed("MeldaTix.exe"));
        Assert.Equal("1.0.0", Installed("version.txt"));
        Assert.False(File.Exists(Path.Combine(AppConfig.InstallDir, "..", "escaped.txt")));
    }
}
