/*
 * The City24Auth token: the terminal's id, encrypted by IAesEncryptor with the terminal
 * certificate, so only a holder of that certificate can read it. No certificate, no token.
 */
using Galdelin.Kiosk.Processing.Certificates.Common.Exceptions;
using Watchdog.Interfaces.Certificates;

namespace Galdelin.Kiosk.Integration.Api.Handlers;

internal class AuthTokenProvider : IAuthTokenProvider
{
    private readonly ICertificateAccessor _certificateAccessor;
    private readonly ITerminalIdAccessor _terminalIdAccessor;
    private readonly IAesEncryptor _aesEncryptor;

    public AuthTokenProvider(ICertificateAccessor certificateAccessor, ITerminalIdAccessor terminalIdAccessor, IAesEncryptor aesEncryptor)
    {
        _certificateAccessor = certificateAccessor;
        _terminalIdAccessor = terminalIdAccessor;
        _aesEncryptor = aesEncryptor;
    }

    public Task<string> GetTokenAsync(CancellationToken cancellationToken = default)
    {
        var certificate = _certificateAccessor.Certificate ?? throw new CertificateNotLoadedException();

        return Task.FromResult(_aesEncryptor.Encrypt(_terminalIdAccessor.TerminalId, certificate));
    }
}
