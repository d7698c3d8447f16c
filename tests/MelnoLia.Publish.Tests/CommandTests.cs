using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelnoLia.StoreServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelnoLia.Publish.Tests;

/// <summary>
/// Runs melnolia through Program.Main against the stand-in store server on a loopback port.
/// </summary>
public class CommandTests : IAsyncLifetime
{
    /// <summary>
    /// These must match an app and one of its releases in the server's seed.json, since Authorize
    /// accepts a request only when both the app id and this key match.
    /// </summary>
    private const string AppId = "3f2b8c1e-5d4a-4e7b-9c61-2a8f0d5e7b13";
    private const string ReleaseId = "7c9e4a21-0b3d-4f58-a6e2-91d4c3b8f056";
    private const string ApiKey = "mlk_silvercalc_dev";

    /// <summary>
    /// Port 0 lets the system pick a free port; Run reads the bound address from Urls, so
    /// StartAsync must have run first.
    /// </summary>
    private readonly WebApplication _store = StoreServerApp.Build(["--urls", "http://127.0.0.1:0"]);
    private readonly string _file = Path.GetTempFileName();

    public async Task InitializeAsync()
    {
        await File.WriteAllTextAsync(_file, "artifact bytes");
        await _store.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        File.Delete(_file);
    }

    /// <summary>
    /// Console is process-wide, hence test parallelization is off for the assembly; both streams
    /// share one writer so error text lands in Output, and finally restores them even if Main
    /// throws.
    /// </summary>
    private async Task<(int ExitCode, string Output)> Run(params string[] args)
    {
        var (output, stdout, stderr) = (new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return (await Program.Main([.. args, "--store-url", _store.Urls.First()]), output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// The server hashes received bytes the same way, as lowercase hex SHA-256, so a match shows
    /// the upload arrived whole.
    /// </summary>
    private string FileHash => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_file)));

    [Fact]
    public async Task Publish_UploadsFileAndStatusListsNewRelease()
    {
        var (exitCode, output) = await Run("publish", "--app-id", AppId, "--version", "2.0.0", "--platform", "Android",
            "--format", "Apk", "--file", _file, "--channel", "Beta", "--publish-immediately", "--api-key", ApiKey);

        Assert.Equal(0, exitCode);
        Assert.Contains($"SHA-256:     {FileHash}", output);
        // The new release shows only because status queries the same in-memory server that the
        // publish wrote to.
        Assert.Matches(@"v2\.0\.0\s+Beta\s+Published", (await Run("status", "--slug", "silvercalc")).Output);
    }

    [Fact]
    public async Task Upload_ToSeededRelease_PrintsFileHash()
    {
        var (exitCode, output) = await Run("upload", "--app-id", AppId, "--release-id", ReleaseId,
            "--platform", "Linux", "--format", "Deb", "--file", _file, "--api-key", ApiKey);

        Assert.Equal(0, exitCode);
        Assert.Contains($"SHA-256:     {FileHash}", output);
    }

    [Fact]
    public async Task Status_PrintsSeededFiguresAndRelease()
    {
        var (exitCode, output) = await Run("status", "--slug", "silvercalc");

        Assert.Equal(0, exitCode);
        Assert.Contains("SilverCalc (silvercalc)", output);
        Assert.Contains($"Downloads: {12345:N0}", output);
        Assert.Contains($"Rating:    {4.6:F1} (87 reviews)", output);
        Assert.Matches(@"v1\.0\.0\s+Stable\s+Published\s+2026-11-20", output);
    }

    private async Task AssertFails(string expected, params string[] args)
    {
        var (exitCode, output) = await Run(args);
        Assert.Equal(1, exitCode);
        Assert.Contains(expected, output);
    }

    [Fact]
    public async Task Errors_ExitWithOneAndSayWhy()
    {
        string[] publish = ["publish", "--app-id", AppId, "--version", "3.0.0", "--platform", "Web", "--format", "Pwa", "--file"];

        // Each case must exit with 1: a missing file, a 401 for a wrong key, a 404 for a release
        // the app lacks, and a null status for an unknown slug.
        await AssertFails("File not found", [.. publish, _file + ".missing", "--api-key", ApiKey]);
        await AssertFails("Error: 401", [.. publish, _file, "--api-key", "wrong"]);
        await AssertFails("Error: 404", "upload", "--app-id", AppId, "--release-id", Guid.NewGuid().ToString(),
            "--platform", "Web", "--format", "Pwa", "--file", _file, "--api-key", ApiKey);
        await AssertFails("App 'nope' not found.", "status", "--slug", "nope");
    }
}
