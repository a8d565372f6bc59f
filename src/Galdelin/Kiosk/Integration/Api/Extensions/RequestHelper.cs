/*
 * Builds an HttpRequestMessage with the given object as JSON content and optional headers.
 */
namespace Galdelin.Kiosk.Integration.Api.Extensions;

public static class RequestHelper
{
    public static HttpRequestMessage CreateRequest<TBody>(
        this TBody bodyObj,
        HttpMethod httpMethod,
        string urlPath,
        Dictionary<string, string> headers = null)
    {
        var requestMessage = new HttpRequestMessage(httpMethod, urlPath)
        {
            Content = JsonContent.Create(bodyObj)
        };

        if (headers != null)
        {
            foreach (var header in headers)
            {
                // Headers.Add validates, unlike TryAddWithoutValidation elsewhere, so a malformed
                // value or a content header such as Content-Type throws here.
                requestMessage.Headers.Add(header.Key, header.Value);
            }
        }

        return requestMessage;
    }
}
