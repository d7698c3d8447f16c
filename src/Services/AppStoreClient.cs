using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MelnoLia.Publish.Services;

/// <summary>
/// HTTP client for the MelnoLia store API: CI publish, artifact upload and public app status.
/// Sends the publisher API key in the X-Api-Key header.
/// </summary>
public class AppStoreClient
{
    private readonly HttpClient _http;

    public AppStoreClient(string storeUrl, string apiKey)
    {
        _http = new HttpClient { BaseAddress = new Uri(storeUrl.TrimEnd('/') + "/") };
        // Set once as a default header, so every request carries the key, including the status
        // lookup.
        _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    /// <summary>Creates a release and uploads its artifact in one request.</summary>
    public Task<ArtifactResult> CiPublishAsync(Guid appId, string version, string platform, string format, string filePath, string? notes, string channel, bool publishImmediately)
    {
        // A null note is sent as an empty field. publishImmediately goes as "True" or "False".
        var form = new MultipartFormDataContent
        {
            { new StringContent(version), "version" },
            { new StringContent(channel), "channel" },
            { new StringContent(notes ?? ""), "notes" },
            { new StringContent(publishImmediately.ToString()), "publishImmediately" },
        };
        // Platform, format and file are added in PostArtifactAsync, so both artifact routes send
        // the same field names.
        return PostArtifactAsync($"api/ci/apps/{appId}/publish", form, platform, format, filePath);
    }

    /// <summary>Uploads an artifact to an existing release.</summary>
    public Task<ArtifactResult> UploadArtifactAsync(Guid appId, Guid releaseId, string platform, string format, string filePath) =>
        PostArtifactAsync($"api/apps/{appId}/releases/{releaseId}/artifacts", new MultipartFormDataContent(), platform, format, filePath);

    /// <summary>Returns the app's public status, or null when the store does not know the slug.</summary>
    public async Task<AppStatus?> GetStatusAsync(string slug)
    {
        // Escaping keeps a slug containing "/" or spaces inside one path segment.
        using var response = await _http.GetAsync($"api/apps/{Uri.EscapeDataString(slug)}/status");
        // Checked before EnsureSuccessStatusCode so an unknown slug gives null instead of an
        // exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AppStatus>();
    }

    private async Task<ArtifactResult> PostArtifactAsync(string path, MultipartFormDataContent form, string platform, string format, string filePath)
    {
        // This method owns the form. Disposing it also disposes the file stream added below,
        // including when the request throws.
        using (form)
        {
            form.Add(new StringContent(platform), "platform");
            form.Add(new StringContent(format), "format");
            // A missing path throws here, before any request is sent.
            form.Add(new StreamContent(File.OpenRead(filePath)), "file", Path.GetFileName(filePath));

            using var response = await _http.PostAsync(path, form);
            // The message starts with the numeric status, for example "401 Unauthorized: <body>",
            // and keeps the response body for the user.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync()}");
            return (await response.Content.ReadFromJsonAsync<ArtifactResult>())!;
        }
    }
}

/// <summary>An artifact the store holds: its id and the SHA-256 of the bytes it received.</summary>
public record ArtifactResult(Guid ArtifactId, string Sha256);

/// <summary>An app's public figures and releases.</summary>
public record AppStatus(string Name, string Slug, long TotalDownloads, double AverageRating, int ReviewCount, List<ReleaseSummary> Releases);

/// <summary>One release of an app, as the status lists it.</summary>
public record ReleaseSummary(string Version, string Channel, string Status, DateTime CreatedAt);
