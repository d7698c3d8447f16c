/*
 * Builds the publish command. It declares the options, then sets a handler that picks the API key
 * and store URL from options or environment variables. The handler then checks that the artifact
 * file exists and makes a single CiPublishAsync call on the store client. On success it prints the
 * returned artifact ID and SHA-256. A missing file or any exception from that call goes to
 * standard error and sets exit code 1.
 */
using System;
using System.CommandLine;
using System.IO;
using MelnoLia.Publish.Services;

namespace MelnoLia.Publish.Commands;

/// <summary>
/// melnolia publish — full publish pipeline: create release + upload artifact in one step.
/// This is the primary entry point for CI/CD pipelines.
/// </summary>
public static class PublishCommand
{
    public static Command Create()
    {
        var command = new Command("publish", "Create a release and upload an artifact in one step");

        // Required options make the parser reject the command before the handler runs when any is
        // missing, and --app-id must parse as a GUID.
        var appIdOption = new Option<Guid>("--app-id", "App ID (GUID)") { IsRequired = true };
        var versionOption = new Option<string>("--version", "SemVer version (e.g. 1.0.0)") { IsRequired = true };
        var platformOption = new Option<string>("--platform", "Target platform (Windows, Android, Linux, MacOS, Web, iOS)") { IsRequired = true };
        // Platform and format are plain strings; the listed values appear only in help text and
        // are not checked here.
        var formatOption = new Option<string>("--format", "Artifact format (Apk, Exe, Deb, Msix, PortableZip, Pwa, Dmg)") { IsRequired = true };
        var fileOption = new Option<FileInfo>("--file", "Path to the artifact file") { IsRequired = true };
        // The default factory supplies "Stable" whenever --channel is omitted.
        var channelOption = new Option<string>("--channel", () => "Stable", "Release channel (Alpha, Beta, ReleaseCandidate, Stable)");
        var notesOption = new Option<string?>("--notes", "Release notes");
        // Defaults to false, so the immediate-publish request is sent only when the flag is given.
        var publishNowOption = new Option<bool>("--publish-immediately", () => false, "Publish without admin review");
        // Optional at parse time because the handler falls back to the environment variable and
        // fails only if both are absent.
        var apiKeyOption = new Option<string?>("--api-key", "Publisher API key (or set MELNOLIA_API_KEY env var)");
        var storeUrlOption = new Option<string?>("--store-url", "Store URL (or set MELNOLIA_STORE_URL env var)");

        command.AddOption(appIdOption);
        command.AddOption(versionOption);
        command.AddOption(platformOption);
        command.AddOption(formatOption);
        command.AddOption(fileOption);
        command.AddOption(channelOption);
        command.AddOption(notesOption);
        command.AddOption(publishNowOption);
        command.AddOption(apiKeyOption);
        command.AddOption(storeUrlOption);

        command.SetHandler(async (context) =>
        {
            // Precedence is option, then environment variable, then an InvalidOperationException.
            // It is thrown before the try block, so the handler's catch below does not handle it.
            var apiKey = context.ParseResult.GetValueForOption(apiKeyOption)
                ?? Environment.GetEnvironmentVariable("MELNOLIA_API_KEY")
                ?? throw new InvalidOperationException("API key required: --api-key or MELNOLIA_API_KEY env var");

            // The store URL falls back from the option to the environment variable and then to a
            // fixed default, so a client is always built.
            var client = new AppStoreClient(
                context.ParseResult.GetValueForOption(storeUrlOption) ?? Environment.GetEnvironmentVariable("MELNOLIA_STORE_URL") ?? "https://store.appstore.example",
                apiKey);

            // The null-forgiving operator relies on --file being required.
            var file = context.ParseResult.GetValueForOption(fileOption)!;
            // This check runs before any request, so a bad path ends with exit code 1 and nothing
            // is sent to the store.
            if (!file.Exists)
            {
                Console.Error.WriteLine($"File not found: {file.FullName}");
                context.ExitCode = 1;
                return;
            }

            Console.WriteLine($"Publishing {file.Name} as v{context.ParseResult.GetValueForOption(versionOption)} [{context.ParseResult.GetValueForOption(channelOption)}]...");

            try
            {
                var result = await client.CiPublishAsync(
                    context.ParseResult.GetValueForOption(appIdOption),
                    context.ParseResult.GetValueForOption(versionOption)!,
                    context.ParseResult.GetValueForOption(platformOption)!,
                    context.ParseResult.GetValueForOption(formatOption)!,
                    file.FullName,
                    context.ParseResult.GetValueForOption(notesOption),
                    context.ParseResult.GetValueForOption(channelOption) ?? "Stable",
                    context.ParseResult.GetValueForOption(publishNowOption));

                Console.WriteLine("Published successfully!");
                Console.WriteLine($"  Artifact ID: {result.ArtifactId}");
                Console.WriteLine($"  SHA-256:     {result.Sha256}");
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, with no stack trace.
                Console.Error.WriteLine($"Error: {ex.Message}");
                context.ExitCode = 1;
            }
        });

        return command;
    }
}
