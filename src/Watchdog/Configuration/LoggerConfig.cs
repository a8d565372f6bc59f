/*
 * Builds the Serilog logger from the "Logger" configuration section, tagging file names with the
 * terminal id read from the terminal certificate. Before the sink is created, a log file written
 * while the terminal was unknown is renamed or merged into today's file for the known terminal.
 * Sources listed in FilterByExcludingFromSource are muted, except for events that carry an
 * exception.
 */
using Serilog;
using Microsoft.Extensions.Configuration;
using Galdelin.Kiosk.Processing.Certificates.Common.Implementations;
using Galdelin.KioskConsts.PathData;

namespace Watchdog.Configuration;

public static class LoggerConfig
{
    public static Serilog.Core.Logger CreateLogger(IConfigurationRoot configuration)
    {
        var loggerModel = configuration.GetSection("Logger").Get<Data.LoggerConfig>();

        // A missing "Logger" section or an empty LogPath stops startup here.
        if (string.IsNullOrEmpty(loggerModel?.LogPath))
        {
            throw new ArgumentException("LogPath");
        }

        var terminalId = Certificates.GetTerminalID(Certificates.GetTerminalCertificate());
        // A terminal id of 42 gives the suffix "-42" and files named app-watchdog-42-<date>.log;
        // an id of 0 or below gives no suffix.
        var kioskIdSuffix = terminalId > 0 ? $"-{terminalId}" : string.Empty;

        // Переименовываем -1 файл логов (терминал неизвестен) в файл с айдишником терминала:
        var oldestLogFile = Directory.GetFiles(
            WatchdogPathHelper.LogPath, "app-watchdog--1-*.log")?.FirstOrDefault();
        // Only one unknown-terminal file is handled per start, and only when the id is not -1.
        if (!string.IsNullOrEmpty(oldestLogFile) && terminalId != -1)
        {
            var fileName = $"app-watchdog{kioskIdSuffix}-{DateTime.Now:yyyyMMdd}.log";
            var newPath = Path.Combine(WatchdogPathHelper.LogPath, fileName);
            // If today's file for this terminal exists, the old content is appended to it and the
            // old file deleted; otherwise the old file is simply renamed.
            if (File.Exists(newPath))
            {
                // файл с номером терминала уже есть - дописываем в него старый и удаляем старый
                var toAppend = File.ReadAllText(oldestLogFile);
                File.AppendAllText(newPath, toAppend);
                File.Delete(oldestLogFile);
            }
            else
            {
                File.Move(oldestLogFile, newPath);
            }
        }

        // The file sink rolls daily, inserting the date before ".log", and also at 1048576 bytes
        // (1 MiB); shared lets several processes write the same file, and a null retained count
        // keeps every old file.
        var loggerConfiguration = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .WriteTo.Console(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{ThreadId}] {Level:u3} [{SourceContext}] {Message}{NewLine}{Exception}")
            .WriteTo.File(
                $"{WatchdogPathHelper.LogPath}app-watchdog{kioskIdSuffix}-.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{ThreadId}] {Level:u3} [{SourceContext}] {Message}{NewLine}{Exception}",
                fileSizeLimitBytes: 1048576,
                shared: true,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: null);

        if (loggerModel.FilterByExcludingFromSource != null)
        {
            foreach (var sourceName in loggerModel.FilterByExcludingFromSource)
            {
                var sourceFilter = Serilog.Filters.Matching.FromSource(sourceName);
                // Each listed source adds its own filter, and events with an exception are never
                // dropped by it, so errors from muted sources still reach the log.
                loggerConfiguration = loggerConfiguration.Filter.ByExcluding(o => o.Exception == null && sourceFilter(o));
            }
        }
        var logger = loggerConfiguration.CreateLogger();
        logger.Information("Watchdog для KioskId: {0}.", terminalId);
        return logger;
    }
}
