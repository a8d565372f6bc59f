namespace Galdelin.Kiosk.Common.Consts;

/// <summary>
/// Update addresses used when the configuration names none, on the same server as ServerUrls.
/// </summary>
public static class DefaultUpdateUrls
{
    public const string KioskAppUpdateUrl = "http://api.kiosk-gateway.example:8088/updates/kiosk/";
    public const string WatchdogAppUpdateUrl = "http://api.kiosk-gateway.example:8088/updates/watchdog/";
}
