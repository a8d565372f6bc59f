/*
 * Gives the value of the City24Auth header that AuthRequestHandler adds to each request.
 */
namespace Galdelin.Kiosk.Integration.Api;

public interface IAuthTokenProvider
{
    Task<string> GetTokenAsync(CancellationToken cancellationToken = default);
}
