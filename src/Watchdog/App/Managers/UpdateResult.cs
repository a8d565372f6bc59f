/*
 * Outcome codes from WatchdogUpdateManager.TryUpdateAsync; None is the zero default.
 */
namespace Watchdog.App.Managers;

public enum UpdateResult
{
    None = 0,
    NoUpdateNeeded = 1,
    Updated = 2,
    Failed = 3
}
