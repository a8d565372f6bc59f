/*
 * A logger for code that only needs to write a line, without a category of its own.
 */
namespace Galdelin.Kiosk.Common;

public class JustLogLogger(ILogger<JustLogLogger> logger)
{
    public void Log(string message) => logger.LogInformation("{Message}", message);
}
