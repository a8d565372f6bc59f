/*
 * Registers the kiosk server API client stack: the terminal certificate and id, the token and its
 * encryptor, the address service, and IWatchdogApiClient as a typed client whose named HttpClient
 * ("IWatchdogApiClient", the name BaseClient asks the factory for when the address changes) takes
 * the current address as BaseAddress and sends through AuthRequestHandler.
 */
using Galdelin.Kiosk.Integration.Api;
using Galdelin.Kiosk.Integration.Api.Encryption;
using Galdelin.Kiosk.Integration.Api.Handlers;
using Galdelin.Kiosk.Interfaces.Network.Clients;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Watchdog.App.Services.Api.Integration.Clients;
using Watchdog.App.Services.Api.Integration.Services;
using Watchdog.Interfaces.Certificates;

namespace Watchdog.DependencyInjection.Registrators;

public static class ApiClientsRegistrator
{
    public static IServiceCollection AddApiClients(this IServiceCollection services, IConfiguration configuration)
    {
        services
            .AddSingleton<TerminalCertificateAccessor>()
            .AddSingleton<ICertificateAccessor>(provider => provider.GetRequiredService<TerminalCertificateAccessor>())
            .AddSingleton<ITerminalIdAccessor>(provider => provider.GetRequiredService<TerminalCertificateAccessor>())
            .AddSingleton<IAesEncryptor, AesEncryptor>()
            .AddSingleton<IAuthTokenProvider, AuthTokenProvider>()
            .AddSingleton<IApiClientUrlService>(provider =>
                new ApiClientUrlService(provider.GetRequiredService<ILogger<ApiClientUrlService>>(), configuration))
            .AddTransient<AuthRequestHandler>();

        services
            .AddHttpClient<IWatchdogApiClient, WatchdogApiClient>(
                nameof(IWatchdogApiClient),
                (provider, client) => client.BaseAddress = provider.GetRequiredService<IApiClientUrlService>().GetCurrentAddress())
            .AddHttpMessageHandler<AuthRequestHandler>();

        return services;
    }
}
