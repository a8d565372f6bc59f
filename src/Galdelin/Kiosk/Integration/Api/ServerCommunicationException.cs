/*
 * Thrown when the server's answer is not what the caller can use: an unsuccessful status, or a
 * body that is neither a success nor an error response. Response holds the body as received.
 */
using System.Net;

namespace Galdelin.Kiosk.Integration.Api;

public class ServerCommunicationException : Exception
{
    public string Response { get; }
    public HttpStatusCode StatusCode { get; }

    public ServerCommunicationException(string response, HttpStatusCode statusCode)
        : base($"Server answered {(int)statusCode} ({statusCode}): {response}")
    {
        Response = response;
        StatusCode = statusCode;
    }
}
