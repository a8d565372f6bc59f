/*
 * Runs the CLI hosted service from the shared IPC test container with four scripted input lines
 * and checks stdout line by line. "status" should answer ok and "version" the shared version, or
 * empty. An unknown word should only print an error, and "pause" should pause the watcher. Once
 * stdin runs out, the service's task must end by itself.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Watchdog.App.Services;
using Watchdog.Cli;

namespace Watchdog.Tests;

public class CliTests
{
    [Fact]
    public async Task TypedCommandsGetIpcAnswersUnknownWordChangesNothingAndInputEndEndsQuietly()
    {
        using var services = IpcTests.Services();
        var cli = services.GetServices<IHostedService>().OfType<CliAppService>().Single();
        var (stdin, stdout, output) = (Console.In, Console.Out, new StringWriter());
        Console.SetIn(new StringReader("status\nversion\nfoo\npause\n"));
        Console.SetOut(output);
        try
        {
            await cli.StartAsync(default);
            // After "pause" the input ends; if the task did not finish on end of input, WaitAsync
            // would throw after 5 s.
            await cli.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            // Restored even on failure, so later tests don't read the script or write into the
            // captured writer.
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        var lines = output.ToString().Split('\n');
        Assert.Equal(["ok", IpcTests.Version ?? ""], lines[..2]);
        Assert.StartsWith("unknown command 'foo'", lines[2]);
        Assert.StartsWith("Watchdog поставлено на паузу.", lines[3]);
        // Confirms the pause went through to the same watcher instance the container hands out,
        // not just the printed text.
        Assert.True(services.GetRequiredService<KioskAppWatcherService>().IsPaused);
    }
}
