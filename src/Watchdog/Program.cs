/*
 * Starts the watchdog as a single process per machine, builds layered JSON configuration, writes a
 * PID file and a Serilog logger, then runs a generic host whose services are registered elsewhere
 * and exposed through the static DependencyManager. When the host stops, the finally block in Run
 * flushes the log, removes the PID file, releases the instance mutex and, if RestartWatchdog set
 * the flag, launches the start script before exiting with code 0. A restart is therefore a
 * two-step handshake: a flag set before the host is stopped, read after it has stopped.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;
using Galdelin.Kiosk.CommonExtentions.Pid;
using Galdelin.KioskConsts.PathData;
using Galdelin.Kiosk.Utilities.Common.DI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Watchdog.Configuration;
using Watchdog.DependencyInjection;
using Watchdog.Helpers;

namespace Watchdog;

public class Program
{
    /// <summary>
    /// Fixed identity that forms the machine-wide mutex name; any process using the same GUID
    /// counts as the same application.
    /// </summary>
    private static readonly Guid AppGuid = new("40fd9c7b-ef17-42f7-97d3-7e0e6f3e1c26");
    private static SingleInstanceManager? _singleInstanceManager;
    /// <summary>
    /// Set by RestartWatchdog and read only after the host has stopped, in the finally block of
    /// Run.
    /// </summary>
    private static bool _needRestart;

    public static async Task Main(string[] args)
    {
        // Конфигурация консоли (кодировка, культура и т.п.)
        ConsoleConfig.Config();

        _singleInstanceManager = new SingleInstanceManager(AppGuid);
        // A second copy leaves here before Run, so it never writes the PID file or log and cannot
        // overwrite the running instance's PID.
        if (!_singleInstanceManager.IsSingleInstance)
        {
            Console.WriteLine("Watchdog instance already running.");
            return;
        }

        await Run(args);
    }

    protected static async Task Run(string[] args)
    {
        // Строим IConfigurationRoot заранее, чтобы ею воспользоваться и для логгера, и для DI
        IConfigurationRoot configuration = CreateConfiguration();

        // Создаём необходимые папки (если нужно)
        WatchdogPathHelper.CreateRequiredDirectories(configuration);

        // Записываем PID
        PidFileHelper.WritePid(WatchdogPathHelper.WatchdogPidPath);

        // Создаём логгер Serilog
        Log.Logger = LoggerConfig.CreateLogger(configuration);

        // На случай непойманных исключений – пишем FATAL в лог, закрываем лог и выходим
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            // ExceptionObject is typed as object, so ex may be null and the fallback text is used
            // instead.
            var ex = a.ExceptionObject as Exception;
            Log.Logger.Fatal(ex, "Unhandled exception");
            Log.CloseAndFlush();
            // FailFast ends the process at once, so the finally block of Run does not run: the PID
            // file stays, the mutex is not released explicitly and no restart happens.
            Environment.FailFast(ex?.ToString() ?? "Unhandled exception");
        };

        Log.Information("Запуск watchdog...");

        try
        {
            // Основная логика хоста
            using var host = Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureServices(services =>
                {
                    // Регистрация зависимостей
                    DependencyConfigurator.RegisterDependencies(services, configuration);
                })
                .Build();

            // Настраиваем DI-центр
            DependencyManager.Container = host.Services;

            // DependencyManager is filled before this call so RestartWatchdog can resolve
            // IHostApplicationLifetime; RunAsync returns once StopApplication is called or the
            // host shuts down.
            await host.RunAsync();
        }
        catch (Exception ex)
        {
            // Build or run failures are logged here, and the process still falls through to
            // cleanup and exits with code 0.
            Log.Fatal(ex, "Watchdog failed to start");
        }
        finally
        {
            Log.CloseAndFlush();
            PidFileHelper.DeletePid(WatchdogPathHelper.WatchdogPidPath);
            // The mutex is released before the restart script runs, so the new instance's
            // single-instance check can take it.
            _singleInstanceManager?.Release();
            RestartIfNeeded();
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Перезапуск "watchdog'а" (на Windows/Linux). 
    /// Помечаем _needRestart = true и останавливаем хост,
    /// при выходе процесса в finally запускаем StartScript().
    /// </summary>
    public static void RestartWatchdog()
    {
        Log.Information("Перезапуск watchdog...");
        // The flag must be set before StopApplication, because RunAsync can return and reach
        // RestartIfNeeded right after the stop.
        _needRestart = true;
        // Останавливаем хост
        DependencyManager.Resolve<IHostApplicationLifetime>()?.StopApplication();
    }

    /// <summary>
    /// Запускаем отложенный рестарт (если _needRestart == true).
    /// </summary>
    private static void RestartIfNeeded()
    {
        if (_needRestart)
        {
            _needRestart = false;
            StartScript();
        }
    }

    /// <summary>
    /// Выполняет скрипт запуска.
    /// </summary>
    private static bool StartScript()
    {
        var scriptPath = WatchdogPathHelper.StartScriptPath;
        // A missing script means no restart, but the process still exits after this.
        if (!File.Exists(scriptPath))
            return false;

        var startInfo = new ProcessStartInfo
        {
            FileName = scriptPath,
            UseShellExecute = false,
            CreateNoWindow = false
        };
        Log.Information("Run script: " + scriptPath);
        // The started process is not awaited; the watchdog exits right after it has been started.
        Process.Start(startInfo);
        return true;
    }

    /// <summary>
    /// Собираем конфигурацию.
    /// </summary>
    private static IConfigurationRoot CreateConfiguration()
    {
        // Sources added later override earlier keys, so the optional machine-wide file outside the
        // app folder wins over both bundled files.
        var builder = new ConfigurationBuilder();

        // Базовый общий конфиг
        builder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

        // Для разных ОС - свои appsettings.[os].json
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The OS-specific bundled file is required, so a missing one makes Build throw and
            // startup fail.
            builder.AddJsonFile("appsettings.windows.json", optional: false, reloadOnChange: true);
            builder.AddJsonFile(@"C:/galdelin.watchdog/appsettings.json", optional: true, reloadOnChange: true);
        }
        else
        {
            // Every non-Windows system takes this branch, not only Linux.
            builder.AddJsonFile("appsettings.linux.json", optional: false, reloadOnChange: true);
            builder.AddJsonFile("/opt/galdelin.watchdog/appsettings.json", optional: true, reloadOnChange: true);
        }

        return builder.Build();
    }
}
