// Stand-in for the MelnoLia store server, which is the maker's and can't be had here.
// It serves, in memory, only the three routes that melnolia's AppStoreClient calls,
// starting from the apps in seed.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MelnoLia.StoreServer;

/// <summary>
/// Stand-in MelnoLia store server: CI publish, artifact upload and public app status.
/// </summary>
public static class StoreServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server from its args (e.g. --urls http://127.0.0.1:5080) without starting it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var web = builder.Build();
        var apps = JsonSerializer.Deserialize<List<StoreApp>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;

        StoreApp? Authorize(Guid appId, HttpRequest request) =>
            apps.FirstOrDefault(a => a.Id == appId && a.ApiKey == request.Headers["X-Api-Key"].ToString());

        web.MapPost("/api/ci/apps/{appId:guid}/publish", async (Guid appId, HttpRequest request) =>
        {
            if (Authorize(appId, request) is not { } app)
                return Results.Text("Invalid API key for this app.", statusCode: 401);
            var form = await request.ReadFormAsync();
            var publishNow = bool.TryParse(form["publishImmediately"], out var value) && value;
            var release = new Release(Guid.NewGuid(), form["version"].ToString(), form["channel"].ToString(),
                publishNow ? "Published" : "PendingReview", DateTime.UtcNow);
            lock (app) app.Releases.Add(release);
            web.Logger.LogInformation("Release {ReleaseId} created: {Slug} v{Version}", release.Id, app.Slug, release.Version);
            return Results.Ok(Store(app, release, form));
        });

        web.MapPost("/api/apps/{appId:guid}/releases/{releaseId:guid}/artifacts", async (Guid appId, Guid releaseId, HttpRequest request) =>
        {
            if (Authorize(appId, request) is not { } app)
                return Results.Text("Invalid API key for this app.", statusCode: 401);
            Release? release;
            lock (app) release = app.Releases.FirstOrDefault(r => r.Id == releaseId);
            if (release == null)
                return Results.Text($"Release {releaseId} not found for this app.", statusCode: 404);
            return Results.Ok(Store(app, release, await request.ReadFormAsync()));
        });

        web.MapGet("/api/apps/{slug}/status", (string slug) =>
        {
            if (apps.FirstOrDefault(a => a.Slug == slug) is not { } app)
                return Results.NotFound();
            lock (app)
                return Results.Ok(new
                {
                    app.Name, app.Slug, app.TotalDownloads, app.AverageRating, app.ReviewCount,
                    Releases = app.Releases.Select(r => new { r.Id, r.Version, r.Channel, r.Status, r.CreatedAt }).ToList(),
                });
        });

        return web;
    }

    private static Artifact Store(StoreApp app, Release release, IFormCollection form)
    {
        using var stream = form.Files["file"]!.OpenReadStream();
        var artifact = new Artifact(Guid.NewGuid(), form["platform"].ToString(), form["format"].ToString(),
            Convert.ToHexStringLower(SHA256.HashData(stream)));
        lock (app) release.Artifacts.Add(artifact);
        return artifact;
    }
}

/// <summary>An app in the store, with its publisher API key.</summary>
public record StoreApp(Guid Id, string Name, string Slug, string ApiKey, long TotalDownloads, double AverageRating, int ReviewCount, List<Release> Releases);

/// <summary>A release of an app and the artifacts uploaded to it.</summary>
public record Release(Guid Id, string Version, string Channel, string Status, DateTime CreatedAt)
{
    public List<Artifact> Artifacts { get; } = new();
}

/// <summary>An uploaded artifact and the SHA-256 of its bytes.</summary>
public record Artifact(Guid ArtifactId, string Platform, string Format, string Sha256);
