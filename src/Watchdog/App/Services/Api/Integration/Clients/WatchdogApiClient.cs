/*
 * Typed HTTP client for the server's watchdog endpoints. Each method builds a path from
 * WatchdogApiUrls, sends it through the inherited HttpClient, which BaseClient may replace when
 * the server address changes, and then either checks the status or reads a JSON body. Posting info
 * and fetching commands first require a loaded certificate and throw CertificateNotLoadedException
 * before any request is sent. Command status and log uploads skip that guard, and logs are
 * archived and sent as a multipart form.
 */
using Galdelin.Kiosk.Interfaces.Network.Clients;
using Galdelin.Kiosk.Integration.Api;
using Galdelin.Kiosk.Integration.Api.Extensions;
using Galdelin.Kiosk.Processing.Certificates.Common.Exceptions;
using Garvifen.BusinessObjects.Archiver;
using Garvifen.BusinessObjects.Watchdog;
using Watchdog.App.Services.Api.Integration.Clients.Base;
using Watchdog.App.Services.Api.Integration.Consts;
using Watchdog.App.Services.Api.Integration.Extensions;
using Watchdog.App.Services.Api.Integration.Services;
using Watchdog.Interfaces.Certificates;

namespace Watchdog.App.Services.Api.Integration.Clients;

internal class WatchdogApiClient : BaseClient, IWatchdogApiClient
{
    /// <summary>
    /// HasCertificate reads this on every guarded call, so a certificate loaded later takes effect
    /// without rebuilding the client.
    /// </summary>
    private readonly ICertificateAccessor _certificateAccessor;
    private readonly ITerminalIdAccessor _terminalIdAccessor;
    private readonly IAesEncryptor _aesEncryptor;

    /// <summary>
    /// The name of this interface, "IWatchdogApiClient", is the named-client key BaseClient uses
    /// when it recreates the HttpClient.
    /// </summary>
    protected override Type ClientInterfaceType => typeof(IWatchdogApiClient);
    protected bool HasCertificate => _certificateAccessor.Certificate != null;

    public WatchdogApiClient(
        IServiceProvider serviceProvider,
        IHttpClientFactory httpClientFactory,
        IApiClientUrlService apiClientUrlService,
        HttpClient httpClient,
        ICertificateAccessor certificateAccessor,
        IAesEncryptor aesEncryptor,
        ITerminalIdAccessor terminalIdAccessor,
        ILogger<WatchdogApiClient> logger)
        : base(serviceProvider, httpClientFactory, apiClientUrlService, httpClient)
    {
        _certificateAccessor = certificateAccessor;
        _aesEncryptor = aesEncryptor;
        _terminalIdAccessor = terminalIdAccessor;
    }

    public async Task SendInfoAsync(WatchDogInfo info, CancellationToken cancellationToken = default)
    {
        EnsureCertificateLoaded();

        var url = WatchdogApiUrls.SendWatchDogInfo.GetUrl();
        // The info is archived first, and the archived form, not the object itself, is posted as
        // the JSON body.
        var data = ArchiverSerializer.ArchiveObject(info);
        var response = await HttpClient.PostAsJsonAsync(url, data, cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the whole pending list; the two methods below fetch a single command or only the
    /// count from sibling endpoints.
    /// </summary>
    public async Task<List<WatchDogCommand>?> GetWatchDogCommandsToExecute(
        CancellationToken cancellationToken = default)
    {
        EnsureCertificateLoaded();

        var url = WatchdogApiUrls.GetWatchDogCommandsToExecute.GetUrl();
        var response = await HttpClient.GetAsync(url, cancellationToken);

        return await response.ReadJsonAsync<List<WatchDogCommand>?>(cancellationToken);
    }

    public async Task<WatchDogCommand?> GetWatchDogCommandToExecuteAsync(CancellationToken cancellationToken = default)
    {
        EnsureCertificateLoaded();

        var url = WatchdogApiUrls.GetWatchDogCommandToExecute.GetUrl();
        var response = await HttpClient.GetAsync(url, cancellationToken);

        return await response.ReadJsonAsync<WatchDogCommand?>(cancellationToken);
    }

    public async Task<WatchDogCommandCount?> GetWatchDogCommandsCountToExecuteAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureCertificateLoaded();

        var url = WatchdogApiUrls.GetWatchDogCommandsCountToExecute.GetUrl();
        var response = await HttpClient.GetAsync(url, cancellationToken);

        return await response.ReadJsonAsync<WatchDogCommandCount?>(cancellationToken);
    }

    /// <summary>
    /// The command object is posted as it is, not archived, to record its status on the server.
    /// </summary>
    public async Task SetWatchDogCommandStatusAsync(WatchDogCommand command, CancellationToken cancellationToken = default)
    {
        var url = WatchdogApiUrls.SetWatchDogCommandStatus.GetUrl();
        var response = await HttpClient.PostAsJsonAsync(url, command, cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    public async Task SendLogsAsync(
        long watchDogCommandId,
        string fileName,
        byte[] data, 
        CancellationToken cancellationToken = default)
    {
        // The command id is added as the "id" query parameter, so id 42 gives the logs path with
        // id=42 attached.
        var url = WatchdogApiUrls.SaveWatchDogCommandLogs
            .GetUrl()
            .Query("id", watchDogCommandId);

        // The raw bytes are archived before upload, so the server receives the archive of the data
        // rather than the bytes themselves.
        var requestContent = ArchiverSerializer.ArchiveObject(data);

        using var content = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(requestContent);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("multipart/form-data");
        // fileName serves as both the form field name and the file name of the single part.
        content.Add(fileContent, fileName, fileName);

        var response = await HttpClient.SendAsync(
            new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, 
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Guarded methods call this first, so no request leaves the kiosk without a certificate.
    /// </summary>
    protected void EnsureCertificateLoaded()
    {
        if (!HasCertificate)
        {
            throw new CertificateNotLoadedException();
        }
    }
}
