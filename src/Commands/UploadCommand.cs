/*
 * Builds the upload command, which sends an artifact file to an existing release identified by app
 * and release GUIDs. The handler resolves the key and URL like the publish command and checks that
 * the file exists. It prints the file size, awaits UploadArtifactAsync and prints the returned
 * artifact ID and SHA-256. A missing file or any exception from the upload sets exit code 1.
 */
using System;
using System.CommandLine;
using System.IO;
using MelnoLia.Publish.Services;

namespace MelnoLia.Publish.Commands;

/// <summary>
/// melnolia upload — upload an artifact to an existing release.
/// </summary>
public static class UploadCommand
{
    public static Command Create()
    {
        var command = new Command("upload", "Upload an artifact to an existing release");

        var appIdOption = new Option<Guid>("--app-id", "App ID (GUID)") { IsRequired = true };
        // Both IDs must parse as GUIDs, so malformed text is rejected by the parser before the
        // handler runs.
        var releaseIdOption = new Option<Guid>("--release-id", "Release ID (GUID)") { IsRequired = true };
        var platformOption = new Option<string>("--platform", "Target platform (Windows, Android, Linux, MacOS, Web, iOS)") { IsRequired = true };
        var formatOption = new Option<string>("--format", "Artifact format (Apk, Exe, Deb, Msix, PortableZip, Pwa, Dmg)") { IsRequired = true };
        var fileOption = new Option<FileInfo>("--file", "Path to the artifact file") { IsRequired = true };
        var apiKeyOption = new Option<string?>("--api-key", "Publisher API key (or set MELNOLIA_API_KEY env var)");
        var storeUrlOption = new Option<string?>("--store-url", "Store URL (or set MELNOLIA_STORE_URL env var)");

        command.AddOption(appIdOption);
        command.AddOption(releaseIdOption);
        command.AddOption(platformOption);
        command.AddOption(formatOption);
        command.AddOption(fileOption);
        command.AddOption(apiKeyOption);
        command.AddOption(storeUrlOption);

        command.SetHandler(async (context) =>
        {
            // Precedence is option, then environment variable, then an exception. It is thrown
            // outside the try block below.
            var apiKey = context.ParseResult.GetValueForOption(apiKeyOption)
                ?? Environment.GetEnvironmentVariable("MELNOLIA_API_KEY")
                ?? throw new InvalidOperationException("API key required: --api-key or MELNOLIA_API_KEY env var");

            var client = new AppStoreClient(
                context.ParseResult.GetValueForOption(storeUrlOption) ?? Environment.GetEnvironmentVariable("MELNOLIA_STORE_URL") ?? "https://store.appstore.example",
                apiKey);

            var file = context.ParseResult.GetValueForOption(fileOption)!;
            // This check must come before file.Length is read, because FileInfo.Length throws for
            // a file that does not exist.
            if (!file.Exists)
            {
                Console.Error.WriteLine($"File not found: {file.FullName}");
                context.ExitCode = 1;
                return;
            }

            // Dividing by 1024.0 keeps the fraction, and F0 rounds it. For example, 1,536,000
            // bytes shows as 1500 KB, and a 300-byte file shows as 0 KB.
            Console.WriteLine($"Uploading {file.Name} ({file.Length / 1024.0:F0} KB)...");

            try
            {
                // The absolute path is passed, not the FileInfo, so a relative --file value is
                // already resolved against the current directory.
                var result = await client.UploadArtifactAsync(
                    context.ParseResult.GetValueForOption(appIdOption),
                    context.ParseResult.GetValueForOption(releaseIdOption),
                    context.ParseResult.GetValueForOption(platformOption)!,
                    context.ParseResult.GetValueForOption(formatOption)!,
                    file.FullName);

                Console.WriteLine("Uploaded successfully!");
                Console.WriteLine($"  Artifact ID: {result.ArtifactId}");
                Console.WriteLine($"  SHA-256:     {result.Sha256}");
            }
            catch (Exception ex)
            {
                // Any failure is reduced to its message, and exit code 1 lets a calling script
                // detect it.
                Console.Error.WriteLine($"Error: {ex.Message}");
                context.ExitCode = 1;
            }
        });

        return command;
    }
}
