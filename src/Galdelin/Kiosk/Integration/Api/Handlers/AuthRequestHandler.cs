/*
 * A delegating handler that prepares each outgoing request before passing it down the pipeline,
 * unless the request was marked with SetIgnoreAuth. It adds an auth token header when one is
 * missing. When the request has a body and no Sign header yet, it signs the body bytes with the
 * loaded certificate's RSA private key using SHA-1 and PKCS#1 v1.5 and sends the Base64 signature
 * as the Sign header. Headers already on the request are left as they are, so callers can supply
 * their own.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdelin.Kiosk.Integration.Api.Extensions;
using Galdelin.Kiosk.Processing.Certificates.Common.Exceptions;
using Watchdog.Interfaces.Certificates;

namespace Galdelin.Kiosk.Integration.Api.Handlers
{
    public class AuthRequestHandler : DelegatingHandler
    {
        private readonly IAuthTokenProvider _authTokenProvider;
        private readonly ICertificateAccessor _certificateAccessor;
        private const string SignatureHeader = "Sign";

        public AuthRequestHandler(IAuthTokenProvider authTokenProvider, ICertificateAccessor certificateAccessor) : base()
        {
            _certificateAccessor = certificateAccessor;
            _authTokenProvider = authTokenProvider;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if(!request.IgnoreAuth())
            {
                if (!request.Headers.Contains(Constants.RequestAuthHeader))
                {
                    var token = await _authTokenProvider.GetTokenAsync(cancellationToken);
                    request.Headers.Add(Constants.RequestAuthHeader, token);
                }

                // Requests without content, such as plain GETs, carry no signature.
                if (!request.Headers.Contains(SignatureHeader)
                    && request.Content != null)
                {
                    var signature = await SignAsync(request.Content, cancellationToken);
                    request.Headers.Add(SignatureHeader, signature);
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<string> SignAsync(HttpContent httpContent, CancellationToken token)
        {
            // A missing certificate or a certificate without an RSA private key throws here, so
            // the request is never sent.
            var cert = _certificateAccessor.Certificate;

            if (cert == null)
            {
                throw new CertificateNotLoadedException();
            }

            var rsaKey = cert.GetRSAPrivateKey();

            if (rsaKey == null)
            {
                throw new ArgumentNullException($"Certificate {cert} is expected to have RSA Private Key");
            }

            // The content buffers what it reads, so the body sent afterwards comes from the same
            // bytes that were signed.
            var bytesToSign = await httpContent.ReadAsByteArrayAsync(token);

            var signed = rsaKey.SignData(
                bytesToSign,
                HashAlgorithmName.SHA1,
                RSASignaturePadding.Pkcs1);

            return Convert.ToBase64String(signed);
        }
    }
}
