/*
 * A command queued for the watchdog at the server. The watchdog runs it and posts it back with its
 * Status set. Type and Status travel as their names.
 */
using System.Text.Json.Serialization;

namespace Garvifen.BusinessObjects.Watchdog;

public class WatchDogCommand
{
    public long Id { get; set; }
    public WatchDogCommandType Type { get; set; }
    public WatchDogCommandStatus Status { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter<WatchDogCommandType>))]
public enum WatchDogCommandType
{
    RestartKiosk = 1,
    Pause = 2,
    SendLogs = 3,
    RestartWatchdog = 4,
}

[JsonConverter(typeof(JsonStringEnumConverter<WatchDogCommandStatus>))]
public enum WatchDogCommandStatus
{
    Pending = 0,
    Executed = 1,
    Failed = 2,
}
