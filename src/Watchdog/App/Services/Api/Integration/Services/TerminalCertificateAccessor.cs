/*
 * The terminal certificate and id from the core Certificates class. The file is read until a
 * certificate is found, so one installed while the watchdog runs is picked up; after that the
 * loaded one is kept.
 */
using System.Security.Cryptography.X509Certificates;
using Galdelin.Kiosk.Processing.Certificates.Common.Implementations;
using Watchdog.Interfaces.Certificates;

namespace Watchdog.App.Services.Api.Integration.Services;

internal class TerminalCertificateAccessor : ICertificateAccessor, ITerminalIdAccessor
{
    private X509Certificate2? _certificate;

    public X509Certificate2? Certificate => _certificate ??= Certificates.GetTerminalCertificate();

    public int TerminalId => Certificates.GetTerminalID(Certificate);
}
