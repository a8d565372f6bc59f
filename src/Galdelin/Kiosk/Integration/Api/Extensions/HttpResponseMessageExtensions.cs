/*
 * Reads a response's JSON body (web defaults, the same as PostAsJsonAsync writes). An unsuccessful
 * status throws ServerCommunicationException with the body, so a refusal is not read as data.
 * A JSON null gives null.
 */
namespace Galdelin.Kiosk.Integration.Api.Extensions;

public static class HttpResponseMessageExtensions
{
    public static async Task<T> ReadJsonAsync<T>(this HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ServerCommunicationException(body, response.StatusCode);
        }

        return (await response.Content.ReadFromJsonAsync<T>(cancellationToken))!;
    }
}
