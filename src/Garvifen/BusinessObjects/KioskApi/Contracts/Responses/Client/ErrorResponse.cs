/*
 * A kiosk API response that reports an error with its message.
 */
namespace Garvifen.BusinessObjects.KioskApi.Contracts.Responses.Client;

public class ErrorResponse : BaseApiResponse
{
    public string? Message { get; set; }
}
