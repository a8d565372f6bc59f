/*
 * Base for API clients that owns a replaceable HttpClient. The constructor subscribes to the URL
 * service's AddressChenged event and Dispose unsubscribes. When the address changes, the client
 * asks the factory for a new named client keyed by the derived ClientInterfaceType's name. The
 * helper methods forward to extension methods on whatever HttpClient is current at call time.
 */
using System.Net.Http.Headers;
using Galdelin.Kiosk.Integration.Api.Clients.Clients.Base;
using Galdelin.Kiosk.Integration.Api.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Garvifen.BusinessObjects.KioskApi;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses;
using Watchdog.App.Services.Api.Integration.Event;
using Watchdog.App.Services.Api.Integration.Services;

namespace Watchdog.App.Services.Api.Integration.Clients.Base;

internal abstract class BaseClient : IBaseClient, IDisposable
{
    /// <summary>
    /// Resolved from the service provider rather than injected, so derived constructors need not
    /// pass it.
    /// </summary>
    private ILogger<BaseClient> _logger;
    protected readonly IApiClientUrlService _apiClientUrlService;

    protected IServiceProvider ServiceProvider { get; init; }
    protected IHttpClientFactory HttpClientFactory { get; init; }
    /// <summary>
    /// The private setter exists because AddressChenged swaps the instance, so derived code should
    /// read this property on each call rather than keep a copy.
    /// </summary>
    protected HttpClient HttpClient { get; private set; }

    /// <summary>
    /// Its Name is the named-client key. For example, typeof(IWatchdogApiClient) gives
    /// "IWatchdogApiClient".
    /// </summary>
    protected abstract Type ClientInterfaceType { get; }

    public BaseClient(IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory, IApiClientUrlService apiClientUrlService, HttpClient httpClient)
    {
        ServiceProvider = serviceProvider;
        HttpClientFactory = httpClientFactory;
        HttpClient = httpClient;
        _apiClientUrlService = apiClientUrlService;
        _logger = serviceProvider.GetRequiredService<ILogger<BaseClient>>();

        // The service keeps a reference to this client through the handler until Dispose removes
        // it.
        _apiClientUrlService.AddressChenged += AddressChenged;
    }

    public virtual void Dispose()
    {
        _apiClientUrlService.AddressChenged -= AddressChenged;
    }

    /// <summary>
    /// Errors are logged and swallowed, so a failed rebuild keeps the previous HttpClient and does
    /// not reach whoever raised the event.
    /// </summary>
    private void AddressChenged(object? sender, AddressChengedEventArgs e)
    {
        try
        {
            HttpClient = RecreateClient();
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Virtual so a derived client can build its replacement differently from a plain named client.
    /// </summary>
    protected virtual HttpClient RecreateClient()
    {
        return HttpClientFactory.CreateClient(ClientInterfaceType.Name);
    }

    /// <summary>
    /// A non-success status throws HttpRequestException. Otherwise the response is returned to the
    /// caller, who owns it.
    /// </summary>
    protected async Task<HttpResponseMessage> PostAsJsonAsync<T>(string urlPath, T value, CancellationToken token = default)
    {
        var url = new UrlBuilder(urlPath);
        var response = await HttpClient.PostAsJsonAsync(url, value, token);

        response.EnsureSuccessStatusCode();

        return response;
    }

    /// <summary>
    /// Same status check as above, then the body is read as JSON into TResponse.
    /// </summary>
    protected async Task<TResponse?> PostAsJsonAsync<TRequest, TResponse>(string urlPath, TRequest value, CancellationToken token = default)
    {
        var url = new UrlBuilder(urlPath);
        var response = await HttpClient.PostAsJsonAsync(url, value, token);

        response.EnsureSuccessStatusCode();

        return await response.ReadJsonAsync<TResponse>(token);
    }

    /// <summary>
    /// The public helpers below pass straight through to the same-named extensions on the current
    /// HttpClient.
    /// </summary>
    public async Task<TResponse?> GetAsync<TResponse>(
        string baseUrl,
        Dictionary<string, string>? queryParams = null,
        Dictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
    {
        return await HttpClient.GetAsync<TResponse>(baseUrl, queryParams, headers, cancellationToken);
    }

    public async Task<KioskApiResult<TResponse>?> GetAndCheckResponseAsync<TResponse>(
        string baseUrl,
        Dictionary<string, string>? queryParams = null,
        Dictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default) where TResponse : BaseApiResponse
    {
        return await HttpClient.GetAndCheckResponseAsync<TResponse>(baseUrl, queryParams, headers, cancellationToken);
    }

    public async Task<KioskApiResult<TResponse>?> PostAndCheckResponseAsync<TResponse, TRequest>(
        string baseUrl,
        TRequest requestData,
        Dictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default) where TResponse : BaseApiResponse
    {
        return await HttpClient.PostAndCheckResponseAsync<TResponse, TRequest>(baseUrl, requestData, headers, cancellationToken);
    }

    public async Task<TResponse?> PostAsync<TResponse, TRequest>(
        string baseUrl,
        TRequest requestData,
        Dictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default) where TResponse : BaseApiResponse
    {
        return await HttpClient.PostAsync<TResponse, TRequest>(baseUrl, requestData, headers, cancellationToken);
    }
}
