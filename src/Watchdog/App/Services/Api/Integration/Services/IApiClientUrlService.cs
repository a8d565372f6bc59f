/*
 * Contract for tracking the server address, with default and current Uris and a last-online time.
 * BaseClient subscribes to AddressChenged to rebuild its HttpClient.
 */
using Watchdog.App.Services.Api.Integration.Event;

namespace Watchdog.App.Services.Api.Integration.Services;

public interface IApiClientUrlService
{
    System.Uri DefaultAddress { get; }
    System.Uri CurrentAddress { get; }
    DateTime LastOnline { get; set; }

    event EventHandler<AddressChengedEventArgs> AddressChenged;

    void ChangeActiveAddress();
    System.Uri GetCurrentAddress();
    void ChangeCurrentAddressStatus(bool isReachable = true);
}
