/*
 * Marks the API clients built on BaseClient, whose HttpClient follows the server address.
 */
namespace Galdelin.Kiosk.Integration.Api.Clients.Clients.Base;

public interface IBaseClient
{
}
