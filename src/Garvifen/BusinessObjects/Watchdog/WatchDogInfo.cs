/*
 * What the watchdog tells the server on every poll: its version, whether the watcher is paused,
 * and the times its F1 dialog shows.
 */
namespace Garvifen.BusinessObjects.Watchdog;

public class WatchDogInfo
{
    public string? Version { get; set; }
    public bool IsPaused { get; set; }
    public TimeSpan? TimeToPauseEnd { get; set; }
    public TimeSpan? TimeToNextStart { get; set; }
    public TimeSpan NoMutexTimeout { get; set; }
    public TimeSpan PausedTimeout { get; set; }
}
