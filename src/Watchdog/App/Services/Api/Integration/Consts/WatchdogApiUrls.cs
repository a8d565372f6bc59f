/*
 * Relative endpoint paths of the watchdog API, all under the v1.0 Kiosk/WatchDog prefix and split
 * into Command and Info groups. WatchdogApiClient turns each one into a request URL with GetUrl.
 */
namespace Watchdog.App.Services.Api.Integration.Consts;

public static class WatchdogApiUrls
{
    public const string GetWatchDogCommandsToExecute = "/v1.0/Kiosk/WatchDog/Command/GetWatchDogCommandsToExecute";
    public const string GetWatchDogCommandToExecute = "/v1.0/Kiosk/WatchDog/Command/GetWatchDogCommandToExecute";
    public const string GetWatchDogCommandsCountToExecute = "/v1.0/Kiosk/WatchDog/Command/GetWatchDogCommandsCountToExecute";
    public const string SetWatchDogCommandStatus = "/v1.0/Kiosk/WatchDog/Command/SetWatchDogCommandStatus";
    public const string SaveWatchDogCommandLogs = "/v1.0/Kiosk/WatchDog/Command/SaveWatchDogCommandLogs";
    public const string SendWatchDogInfo = "/v1.0/Kiosk/WatchDog/Info/SendWatchDogInfo";
}
