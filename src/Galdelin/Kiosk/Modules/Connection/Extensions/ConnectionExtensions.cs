/*
 * Request and response helpers of the connection: a certificate that overrides the terminal's one
 * for a single request, kept in the request's options, and a kiosk API result read from a body
 * whatever its status, so an error response becomes the result's error.
 */
using System.Security.Cryptography.X509Certificates;
using Galdelin.Kiosk.Integration.Api.Extensions;
using Garvifen.BusinessObjects.KioskApi;
using Garvifen.BusinessObjects.KioskApi.Contracts.Responses;

namespace Galdelin.Kiosk.Modules.Connection.Extensions;

public static class ConnectionExtensions
{
    public const string OverrideCertificateKey = "OverrideCertificate";

    public static void SetOverrideCertificate(this HttpRequestMessage request, X509Certificate2 certificate)
    {
        request.SetOptionValue(OverrideCertificateKey, certificate);
    }

    public static async Task<KioskApiResult<T>> ReadKioskApiResultJsonAsync<T>(this HttpResponseMessage response, CancellationToken cancellationToken = default)
        where T : BaseApiResponse
    {
        var data = await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        return await response.GetKioskApiResultAsync(data!, cancellationToken);
    }
}
