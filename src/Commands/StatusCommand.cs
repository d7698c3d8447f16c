/*
 * Builds the status command. It looks up an app by slug and prints its name, download count,
 * rating and up to ten newest releases. A null result is reported on standard error with exit code
 * 1.
 */
using System;
using System.CommandLine;
using System.Linq;

namespace MelnoLia.Publish.Commands;

/// <summary>
/// melnolia status — check app status, list releases, view stats.
/// </summary>
public static class StatusCommand
{
    public static Command Create()
    {
        var command = new Command("status", "Check app status and list releases");

        var slugOption = new Option<string>("--slug", "App slug (e.g. silvercalc)") { IsRequired = true };
        var storeUrlOption = new Option<string?>("--store-url", "Store URL (or set MELNOLIA_STORE_URL env var)");

        command.AddOption(slugOption);
        command.AddOption(storeUrlOption);

        command.SetHandler(async (context) =>
        {
            // No key is needed here, so a placeholder string satisfies the client constructor. The
            // URL fallback matches the other commands.
            var client = new Services.AppStoreClient(
                context.ParseResult.GetValueForOption(storeUrlOption) ?? Environment.GetEnvironmentVariable("MELNOLIA_STORE_URL") ?? "https://store.appstore.example",
                "unused"); // Status is a public endpoint

            var slug = context.ParseResult.GetValueForOption(slugOption)!;
            // There is no try/catch around this call, so its exceptions are not turned into exit
            // code 1 by this handler.
            var status = await client.GetStatusAsync(slug);

            if (status == null)
            {
                Console.Error.WriteLine($"App '{slug}' not found.");
                context.ExitCode = 1;
                return;
            }

            Console.WriteLine($"{status.Name} ({status.Slug})");
            // N0 adds group separators and drops decimals, so 12345 prints as "12,345" under an
            // en-US culture.
            Console.WriteLine($"  Downloads: {status.TotalDownloads:N0}");
            Console.WriteLine($"  Rating:    {status.AverageRating:F1} ({status.ReviewCount} reviews)");
            Console.WriteLine();

            if (status.Releases.Any())
            {
                Console.WriteLine("Releases:");
                // Sorts newest first and then keeps ten, so with 15 releases the five oldest are
                // left out.
                foreach (var release in status.Releases.OrderByDescending(r => r.CreatedAt).Take(10))
                {
                    // Negative widths left-align values in columns of 16, 8 and 12 characters, so
                    // rows line up unless a value is longer than its column.
                    Console.WriteLine($"  v{release.Version,-16} {release.Channel,-8} {release.Status,-12} {release.CreatedAt:yyyy-MM-dd}");
                }
            }
            else
            {
                Console.WriteLine("  No releases.");
            }
        });

        return command;
    }
}
