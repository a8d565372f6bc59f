namespace Galdelin.Kiosk.Common.Options;

/// <summary>
/// Where the update packages are served, bound from the "AppUpdate" configuration section.
/// </summary>
public class AppUpdateOptions
{
    public string? KioskAppUpdateUrl { get; set; }
    public string? WatchdogAppUpdateUrl { get; set; }
}
