namespace Galdelin.Kiosk.Processing.Certificates.Common.Exceptions;

/// <summary>
/// Thrown where a request needs the terminal certificate and none is loaded.
/// </summary>
public class CertificateNotLoadedException() : Exception("Terminal certificate is not loaded.");
