/*
 * The error a kiosk API response carried: its message and code, and the raw body when read.
 */
namespace Garvifen.BusinessObjects.KioskApi;

public class KioskApiError
{
    public string? Message { get; set; }
    public ApiStatusCode StatusCode { get; set; }
    public string? RawResponse { get; set; }
}
