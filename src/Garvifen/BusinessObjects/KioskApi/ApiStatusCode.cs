/*
 * Response codes of the kiosk API; any other code is kept as its number.
 */
namespace Garvifen.BusinessObjects.KioskApi;

public enum ApiStatusCode
{
    Ok = 100,
}
