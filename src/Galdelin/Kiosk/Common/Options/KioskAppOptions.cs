namespace Galdelin.Kiosk.Common.Options;

/// <summary>
/// Folders and start script of the kiosk application.
/// </summary>
public class KioskAppOptions
{
    public string? AppPath { get; set; }
    public string? StartScriptPath { get; set; }
    public string? ContentPath { get; set; }
    public string? LogPath { get; set; }
}
