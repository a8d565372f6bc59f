/*
 * The terminal certificate: a PFX without password under the kiosk root, whose subject CN holds
 * the terminal id, e.g. "CN=42".
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Galdelin.KioskConsts.PathData;

namespace Galdelin.Kiosk.Processing.Certificates.Common.Implementations;

public static class Certificates
{
    /// <summary>
    /// Null when the file is missing or cannot be read.
    /// </summary>
    public static X509Certificate2? GetTerminalCertificate()
    {
        try
        {
            return File.Exists(PathHelper.CertificatePath)
                ? X509CertificateLoader.LoadPkcs12FromFile(PathHelper.CertificatePath, null, X509KeyStorageFlags.Exportable)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The integer in the subject's CN; -1 without a certificate or without a number there.
    /// </summary>
    public static int GetTerminalID(X509Certificate2? certificate)
    {
        var match = Regex.Match(certificate?.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty, @"\d+");
        return match.Success && int.TryParse(match.Value, out var id) ? id : -1;
    }
}
