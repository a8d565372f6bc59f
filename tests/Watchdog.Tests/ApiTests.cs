/*
 * Checks two parts of the kiosk API integration. The first is the extension methods that turn a
 * response into a result by its ResponseCode. The second is ApiClientUrlService, which moves
 * through the configured server addresses and announces each move.
 */
using Galdelin.Kiosk.Integration.Api;
using Galdelin.Kiosk.Integration.Api.Extensions;
using Garvifen.BusinessObjects.KioskApi;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses.Client;
using Microsoft.Extensions.Configuration;
using Watchdog.App.Services.Api.Integration.Consts;
using Watchdog.App.Services.Api.Integration.Services;

namespace Watchdog.Tests;

public class ApiTests
{
    [Fact]
    public void BaseKioskApiResultFollowsTheResponseCode()
    {
        // Code 100 is what these tests take as success: no error, and the response itself becomes
        // the result's Data.
        var ok = new BaseApiResponse { ResponseCode = 100 };
        Assert.False(ok.GetBaseKioskApiResult().Error);
        Assert.Same(ok, ok.GetKioskApiResult().Data);

        // An ErrorResponse with any other code becomes an error result carrying its Message and
        // its code cast to ApiStatusCode.
        var error = new ErrorResponse { ResponseCode = 7, Message = "refused" }.GetBaseKioskApiResult();
        Assert.True(error.Error);
        Assert.Equal("refused", error.ErrorInfo!.Message);
        Assert.Equal((ApiStatusCode)7, error.ErrorInfo.StatusCode);

        // A failing code on a plain BaseApiResponse has no error details to carry, so it throws
        // instead of returning a result.
        Assert.Throws<ServerCommunicationException>(() => new BaseApiResponse { ResponseCode = 7 }.GetBaseKioskApiResult());
    }

    [Fact]
    public void AddressServiceGoesRoundTheConfiguredAddresses()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Server:Urls:0"] = "http://localhost:5081/api",
            ["Server:Urls:1"] = "http://localhost:5080/api/",
        }).Build();
        var service = new ApiClientUrlService(new TestLogger<ApiClientUrlService>(), configuration);
        var changes = new List<string>();
        service.AddressChenged += (_, e) => changes.Add(e.Address.ToString());

        // True marks the current address online (setting LastOnline) and raises no change. Each
        // false moves to the next address: from 5081 to 5080, then wrapping back to 5081. Both
        // must be reported with a trailing slash, although only 5080 was configured with one.
        service.ChangeCurrentAddressStatus(true);
        service.ChangeCurrentAddressStatus(false);
        service.ChangeCurrentAddressStatus(false);

        Assert.NotEqual(default, service.LastOnline);
        Assert.Equal(["http://localhost:5080/api/", "http://localhost:5081/api/"], changes);
        // Without any Server:Urls entries, the service starts on ServerUrls.DefaultUrl.
        var unset = new ApiClientUrlService(new TestLogger<ApiClientUrlService>(), new ConfigurationBuilder().Build());
        Assert.Equal(ServerUrls.DefaultUrl, unset.CurrentAddress.ToString());
    }
}
