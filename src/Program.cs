using System.CommandLine;
using System.Threading.Tasks;
using MelnoLia.Publish.Commands;

namespace MelnoLia.Publish;

/// <summary>
/// melnolia — the MelnoLia publisher tool: joins the publish, upload and status commands.
/// </summary>
public static class Program
{
    public static Task<int> Main(string[] args)
    {
        var rootCommand = new RootCommand("MelnoLia publisher tool: ship app builds to the MelnoLia app store");
        rootCommand.AddCommand(PublishCommand.Create());
        rootCommand.AddCommand(UploadCommand.Create());
        rootCommand.AddCommand(StatusCommand.Create());
        // The task's value becomes the process exit code, which the tests expect to be 0 on
        // success and 1 on failure.
        return rootCommand.InvokeAsync(args);
    }
}
