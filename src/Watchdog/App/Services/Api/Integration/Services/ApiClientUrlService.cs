/*
 * The server addresses, from configuration "Server:Urls" (a list; ServerUrls.DefaultUrl when none
 * is set), each ending in '/' so relative paths stay under it. The first one is the default and
 * the starting address. An unreachable address moves to the next one (after the last, back to the
 * first) and raises AddressChenged; a reachable one stamps LastOnline.
 */
using Microsoft.Extensions.Configuration;
using Watchdog.App.Services.Api.Integration.Consts;
using Watchdog.App.Services.Api.Integration.Event;

namespace Watchdog.App.Services.Api.Integration.Services;

public class ApiClientUrlService : IApiClientUrlService
{
    private readonly ILogger<ApiClientUrlService> _logger;
    private readonly System.Uri[] _addresses;
    private int _current;

    public System.Uri DefaultAddress => _addresses[0];
    public System.Uri CurrentAddress => _addresses[_current];
    public DateTime LastOnline { get; set; }

    public event EventHandler<AddressChengedEventArgs> AddressChenged;

    public ApiClientUrlService(ILogger<ApiClientUrlService> logger, IConfiguration configuration)
    {
        _logger = logger;
        var urls = configuration.GetSection("Server:Urls").Get<string[]>();
        _addresses = (urls is { Length: > 0 } ? urls : [ServerUrls.DefaultUrl])
            .Select(url => new System.Uri(url.EndsWith('/') ? url : url + "/"))
            .ToArray();
    }

    public void ChangeActiveAddress()
    {
        var previous = CurrentAddress;
        _current = (_current + 1) % _addresses.Length;
        _logger.LogWarning("Server address changed from {Previous} to {Current}.", previous, CurrentAddress);

        AddressChenged?.Invoke(this, new AddressChengedEventArgs(CurrentAddress));
    }

    public System.Uri GetCurrentAddress() => CurrentAddress;

    public void ChangeCurrentAddressStatus(bool isReachable = true)
    {
        if (isReachable)
        {
            LastOnline = DateTime.Now;
        }
        else
        {
            ChangeActiveAddress();
        }
    }
}
