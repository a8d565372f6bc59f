namespace Galdelin.Kiosk.Common.Options;

/// <summary>
/// Folders and start script of the watchdog itself.
/// </summary>
public class WatchdogOptions
{
    public string? AppPath { get; set; }
    public string? StartScriptPath { get; set; }
    public string? LogPath { get; set; }
}
