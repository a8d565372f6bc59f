/*
 * Tests RemoteControllerService and the watchdog API client against an in-process HttpListener.
 * Create builds a full host with AddWatchdog and AddApiClients over in-memory configuration that
 * lists server URLs and a 0.2-second poll interval. It registers a Terminal record as the
 * certificate and terminal-id accessors and builds the service around a TestLogger. Server records
 * each request and answers through a replaceable Answer function, which receives the path and how
 * many times that path has been hit. This lets a test script the first reply differently. The
 * tests wait for requests and then check paths, bodies, headers, signatures and side effects.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Galdelin.Kiosk.Interfaces.Network.Clients;
using Galdelin.Kiosk.Processing.Certificates.Common.Exceptions;
using Galdelin.Kiosk.Utilities.Common.DI;
using Galdelin.KioskConsts.PathData;
using Garvifen.BusinessObjects.Watchdog;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Watchdog.App.Services;
using Watchdog.App.Services.Api.Integration.Services;
using Watchdog.App.Services.RemoteController;
using Watchdog.DependencyInjection;
using Watchdog.DependencyInjection.Registrators;
using Watchdog.Interfaces.Certificates;

namespace Watchdog.Tests;

public class RemoteTests
{
    /// <summary>
    /// One record implements both accessor interfaces. A null certificate makes client calls throw
    /// CertificateNotLoadedException. TerminalId 42 matches the certificate's CN and the token
    /// payload checked later.
    /// </summary>
    private record Terminal(X509Certificate2? Certificate, int TerminalId = 42) : ICertificateAccessor, ITerminalIdAccessor;

    private record Request(string Path, string Query, WebHeaderCollection Headers, byte[] Body);

    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly List<Request> _requests = [];
        public string Url { get; }
        /// <summary>
        /// By default every request gets 200 with an empty JSON array, which the poll reads as no
        /// queued commands.
        /// </summary>
        public Func<string, int, (int Status, string Body)> Answer { get; set; } = (_, _) => (200, "[]");

        public Server()
        {
            var port = Wait.FreePort();
            // Clients get the /api/ base URL. The listener prefix is the port root, so every path
            // is accepted and recorded.
            Url = $"http://localhost:{port}/api/";
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            // The accept loop runs in the background and is never awaited. Closing the listener
            // makes GetContextAsync throw, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    var path = context.Request.Url!.AbsolutePath;
                    var request = new Request(path, context.Request.Url.Query, (WebHeaderCollection)context.Request.Headers, body.ToArray());
                    // Answer runs before the request is stored, so Find(path).Length + 1 is this
                    // request's 1-based count for its path. The first SendWatchDogInfo post gets
                    // seen == 1.
                    var (status, text) = Answer(path, Find(path).Length + 1);
                    lock (_requests)
                        _requests.Add(request);
                    context.Response.StatusCode = status;
                    context.Response.Close(Encoding.UTF8.GetBytes(text), false);
                }
            });
        }

        /// <summary>
        /// Matches by path suffix, so Find("/") returns every recorded request.
        /// </summary>
        public Request[] Find(string pathEnd)
        {
            lock (_requests)
                return _requests.Where(r => r.Path.EndsWith(pathEnd)).ToArray();
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// A throwaway self-signed RSA-2048 certificate. Its public key lets tests verify the request
    /// signature and rebuild the token key.
    /// </summary>
    private static X509Certificate2 NewCertificate() =>
        new CertificateRequest("CN=42", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));

    private static (RemoteControllerService Service, IServiceProvider Services, TestLogger<RemoteControllerService> Log) Create(
        X509Certificate2? certificate, params string[] urls)
    {
        // URLs become indexed keys Server:Urls:0, Server:Urls:1 and so on, so they bind as an
        // ordered list.
        var settings = urls.Select((url, i) => KeyValuePair.Create($"Server:Urls:{i}", (string?)url)).Append(new("Server:PollIntervalSeconds", "0.2"));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<IConfiguration>(configuration).AddWatchdog(configuration).AddApiClients(configuration)
            .AddSingleton<ICertificateAccessor>(new Terminal(certificate))
            .AddSingleton<ITerminalIdAccessor>(new Terminal(certificate));
        var services = builder.Build().Services;
        var log = new TestLogger<RemoteControllerService>();
        // ActivatorUtilities uses the given log for the logger parameter and resolves everything
        // else from the container, so the test reads the service's own log lines.
        return (ActivatorUtilities.CreateInstance<RemoteControllerService>(services, log), services, log);
    }

    private static Task WaitFor(Func<bool> condition) => Wait.Until(condition, 15);

    /// <summary>
    /// Payloads are GZip-compressed JSON. The Web options give camelCase, case-insensitive names.
    /// </summary>
    private static T Unarchive<T>(byte[] archive)
    {
        using var json = new GZipStream(new MemoryStream(archive), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web)!;
    }

    [Fact]
    public async Task InfoIsSentWithTokenAndSignatureEveryPollAndARefusalIsLogged()
    {
        // Only the first info post is refused with 401. A second post then proves the service kept
        // polling after the refusal.
        using var server = new Server { Answer = (path, seen) => path.EndsWith("SendWatchDogInfo") && seen == 1 ? (401, "refused") : (200, "[]") };
        var certificate = NewCertificate();
        var (service, _, log) = Create(certificate, server.Url);

        await service.StartAsync(default);
        await WaitFor(() => server.Find("SendWatchDogInfo").Length >= 2);
        await service.StopAsync(default);

        Assert.True(log.Has("401 (Unauthorized)"));
        var request = server.Find("SendWatchDogInfo")[1];
        Assert.Equal("/api/v1.0/Kiosk/WatchDog/Info/SendWatchDogInfo", request.Path);
        // The body is JSON holding a base64 byte array. That array is gzipped JSON of
        // WatchDogInfo.
        var info = Unarchive<WatchDogInfo>(JsonSerializer.Deserialize<byte[]>(request.Body)!);
        Assert.Equal(TimeSpan.FromSeconds(300), info.NoMutexTimeout);
        Assert.False(info.IsPaused);
        // The Sign header is a base64 PKCS#1 RSA signature over the raw body bytes, using SHA-1.
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData(request.Body, Convert.FromBase64String(request.Headers["Sign"]!), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        // The auth token is a 16-byte salt, then a 16-byte IV, then AES-CBC ciphertext. The key is
        // PBKDF2 over the public modulus with that salt and 1000 SHA-1 iterations, and is
        // modulus.Length / 8 bytes long. A 256-byte modulus gives a 32-byte key.
        var (token, modulus) = (Convert.FromBase64String(request.Headers["City24Auth"]!), certificate.GetRSAPublicKey()!.ExportParameters(false).Modulus!);
        using var aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(modulus, token[..16], 1000, HashAlgorithmName.SHA1, modulus.Length / 8);
        // The decrypted plaintext must be the terminal id.
        Assert.Equal("42", Encoding.UTF8.GetString(aes.DecryptCbc(token[32..], token[16..32])));
    }

    [Fact]
    public async Task QueuedCommandsAreRunAndReported()
    {
        Directory.CreateDirectory(PathHelper.KioskRootFolder);
        // The RestartKiosk command must end this sleep process, found through the kiosk PID file.
        using var kiosk = Process.Start("sleep", "60");
        File.WriteAllText(PathHelper.KioskPidPath, kiosk.Id.ToString());
        Directory.CreateDirectory(WatchdogPathHelper.LogPath);
        // The file the SendLogs command is expected to upload.
        var logFile = WatchdogPathHelper.LogPath + "app-watchdog-remotetest.log";
        File.WriteAllText(logFile, "remote test log");
        // The first command poll returns five commands, and every later poll returns none. Type 99
        // is not a named type and must be reported as Failed.
        using var server = new Server
        {
            Answer = (path, seen) => path.EndsWith("GetWatchDogCommandsToExecute") && seen == 1
                ? (200, """[{"id":1,"type":"RestartKiosk"},{"id":2,"type":"Pause"},{"id":3,"type":"SendLogs"},{"id":4,"type":99},{"id":5,"type":"RestartWatchdog"}]""")
                : (200, "[]")
        };
        var (service, services, _) = Create(NewCertificate(), server.Url);
        // The static container points at this host during the run. It is reset in finally,
        // together with the log file removal.
        DependencyManager.Container = services;
        try
        {
            await service.StartAsync(default);
            // One status report per command, so five reports mark the end of processing.
            await WaitFor(() => server.Find("SetWatchDogCommandStatus").Length == 5);
            await service.StopAsync(default);
        }
        finally
        {
            DependencyManager.Container = null;
            File.Delete(logFile);
        }

        var statuses = server.Find("SetWatchDogCommandStatus").Select(r => JsonSerializer.Deserialize<WatchDogCommand>(r.Body, JsonSerializerOptions.Web)!);
        Assert.Equal(["1 Executed", "2 Executed", "3 Executed", "4 Failed", "5 Executed"], statuses.Select(c => $"{c.Id} {c.Status}"));
        Assert.True(kiosk.HasExited);
        Assert.True(services.GetRequiredService<KioskAppWatcherService>().IsPaused);
        // RestartWatchdog is expected to stop the host, which shows up as ApplicationStopping
        // being cancelled.
        Assert.True(services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        var logs = server.Find("SaveWatchDogCommandLogs").Single();
        // The logs upload carries the command id as a query parameter.
        Assert.Equal("/api/v1.0/Kiosk/WatchDog/Command/SaveWatchDogCommandLogs?id=3", logs.Path + logs.Query);
        // The multipart boundary is taken from the body's first line. That line starts with two
        // dashes, which [2..] drops.
        var boundary = Encoding.ASCII.GetString(logs.Body).Split("\r\n")[0][2..];
        var section = (await new MultipartReader(boundary, new MemoryStream(logs.Body)).ReadNextSectionAsync())!;
        Assert.Contains("filename=app-watchdog-remotetest.log", section.ContentDisposition);
        var archive = new MemoryStream();
        await section.Body.CopyToAsync(archive);
        // The uploaded part is gzipped JSON of a byte array holding the file text.
        Assert.Equal("remote test log", Encoding.UTF8.GetString(Unarchive<byte[]>(archive.ToArray())));
    }

    [Fact]
    public async Task WithoutCertificateTheCallsThrowAndTheServiceLogsIt()
    {
        using var server = new Server();
        var (service, services, log) = Create(null, server.Url);
        var client = services.GetRequiredService<IWatchdogApiClient>();

        // Both calls throw before anything is sent, as the empty Find("/") at the end confirms.
        await Assert.ThrowsAsync<CertificateNotLoadedException>(() => client.SendInfoAsync(new WatchDogInfo()));
        await Assert.ThrowsAsync<CertificateNotLoadedException>(() => client.SetWatchDogCommandStatusAsync(new WatchDogCommand()));
        await service.StartAsync(default);
        // Two logged failures show the poll loop retried instead of ending, and the ExecuteTask
        // check then confirms it still runs.
        await WaitFor(() => log.Lines.Count(l => l.Contains("Terminal certificate is not loaded.")) >= 2);

        Assert.False(service.ExecuteTask!.IsCompleted);
        await service.StopAsync(default);
        Assert.Empty(server.Find("/"));
    }

    [Fact]
    public async Task AnUnreachableServerSwitchesToTheNextAddress()
    {
        using var server = new Server();
        // The first URL is a free port with no listener, so requests to it fail and the service
        // must move to the live second URL.
        var (service, services, _) = Create(NewCertificate(), $"http://localhost:{Wait.FreePort()}/api/", server.Url);
        var urls = services.GetRequiredService<IApiClientUrlService>();
        var changes = new List<Uri>();
        // The event name is used as declared. Each change is collected so the test can require
        // exactly one switch, to the live server.
        urls.AddressChenged += (_, e) => changes.Add(e.Address);
        var start = DateTime.Now;

        await service.StartAsync(default);
        // LastOnline moving past the start time means a request to the current address succeeded.
        await WaitFor(() => urls.LastOnline > start);
        await service.StopAsync(default);

        Assert.Equal([new Uri(server.Url)], changes);
        Assert.Equal(new Uri(server.Url), urls.CurrentAddress);
        Assert.NotEmpty(server.Find("SendWatchDogInfo"));
    }
}
