namespace Watchdog.App.Services;

public static class LoggerExtensions
{
    /// <summary>
    /// Logs the exception at Error level, with its own message when none is given.
    /// </summary>
    public static void Error(this ILogger logger, Exception ex, string? message = null)
    {
        logger.LogError(ex, message ?? ex.Message);
    }
}
