/*
 * Every kiosk API response carries a code; 100 means success.
 */
namespace Garvifen.BusinessObjects.KioskApi.Contracts.Responses;

public class BaseApiResponse
{
    public int ResponseCode { get; set; }
}
