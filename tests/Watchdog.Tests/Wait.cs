using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Watchdog.Tests;

public static class Wait
{
    /// <summary>
    /// Polls every 100 ms until the condition holds or the seconds run out, then asserts it.
    /// </summary>
    public static async Task Until(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.Elapsed.TotalSeconds < seconds)
            await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// A loopback port that nothing listens on now.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
