/*
 * Outcome of a kiosk API call: Error with its ErrorInfo, or, in the generic form, the Data that
 * came back.
 */
namespace Garvifen.BusinessObjects.KioskApi;

public class KioskApiResult
{
    public bool Error { get; set; }
    public KioskApiError? ErrorInfo { get; set; }
}

public class KioskApiResult<T> : KioskApiResult
{
    public T? Data { get; set; }

    public KioskApiResult(KioskApiResult result)
    {
        Error = result.Error;
        ErrorInfo = result.ErrorInfo;
    }
}
