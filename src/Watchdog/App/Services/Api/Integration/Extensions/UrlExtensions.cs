/*
 * Turns an API path constant into a UrlBuilder relative to the client's BaseAddress.
 */
using Watchdog.App.Services.Api.Integration.Clients.Base;

namespace Watchdog.App.Services.Api.Integration.Extensions;

public static class UrlExtensions
{
    public static UrlBuilder GetUrl(this string path) => new(path);
}
