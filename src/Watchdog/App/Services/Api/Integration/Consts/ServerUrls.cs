/*
 * The fallback server base address, a const compiled into every caller.
 */
namespace Watchdog.App.Services.Api.Integration.Consts;

public static class ServerUrls
{
    public const string DefaultUrl = "http://api.kiosk-gateway.example:8088/api/";
}
