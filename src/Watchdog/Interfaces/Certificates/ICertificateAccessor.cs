/*
 * The terminal certificate (with its private key) that signs requests; null while none is loaded.
 */
using System.Security.Cryptography.X509Certificates;

namespace Watchdog.Interfaces.Certificates;

public interface ICertificateAccessor
{
    X509Certificate2? Certificate { get; }
}
