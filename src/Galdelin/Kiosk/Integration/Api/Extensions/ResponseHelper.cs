/*
 * Turns a non-2xx HTTP response into an exception carrying the response body text, and otherwise
 * passes the response through unchanged. It works both on a response and directly on a pending
 * send task.
 */
namespace Galdelin.Kiosk.Integration.Api.Extensions
{
    public static class ResponseHelper
    {
        public static async Task<HttpResponseMessage> CheckResponseAsync(
            this HttpResponseMessage response, 
            CancellationToken cancellationToken = default)
        {
            //if response is not success (status code is from 200-299) - then there is an Exception
            if (!response.IsSuccessStatusCode)
            {
                var message = await response.Content.ReadAsStringAsync(cancellationToken);
                // The exception message is the raw body, which may be empty, and the status code
                // itself is not included.
                throw new Exception(message);
            }
            return response;
        }

        /// <summary>
        /// Lets a call chain as client.SendAsync(...).CheckResponseAsync() without a separate await
        /// on the send.
        /// </summary>
        public static async Task<HttpResponseMessage> CheckResponseAsync(
            this Task<HttpResponseMessage> task,
            CancellationToken cancellationToken = default)
        {
            var response = await task;
            return await response.CheckResponseAsync(cancellationToken);
        }
    }
}
