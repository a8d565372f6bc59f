/*
 * Prepares the console and the current thread before anything else runs: extra code pages, UTF-8
 * output and one shared culture for formatting.
 */
using System.Security.Cryptography;
using System.Text;
using Galdelin.Kiosk.CommonExtentions.Format;
using Serilog;

namespace Watchdog.Configuration;

public static class ConsoleConfig
{
    public static void Config()
    {
        // Registering the provider makes legacy code-page encodings available, which .NET
        // otherwise does not ship.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Console.OutputEncoding = Encoding.UTF8;
        // Важно! Устанавливаем культуру для текущего потока
        ConfigureThreadCulture();
    }

    // Ocassionaly a logger can be created later or in a different thread
    // so culture may be required to setup again in such cases
    public static void ConfigureThreadCulture()
    {
        // Only the calling thread is changed; other threads keep the default culture until they
        // call this method themselves.
        var culture = ToStringHelper.Culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }
}
