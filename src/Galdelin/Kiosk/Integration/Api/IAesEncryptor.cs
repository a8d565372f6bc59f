/*
 * Encrypts a value for the kiosk API with a key taken from a certificate (AesEncryptor).
 */
using System.Security.Cryptography.X509Certificates;

namespace Galdelin.Kiosk.Integration.Api;

public interface IAesEncryptor
{
    string Encrypt<T>(T input, X509Certificate2 certificate);
}
