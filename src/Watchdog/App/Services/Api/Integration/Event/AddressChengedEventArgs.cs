/*
 * Raised by IApiClientUrlService when it moves to another server address; Address is the new one.
 */
namespace Watchdog.App.Services.Api.Integration.Event;

public class AddressChengedEventArgs : EventArgs
{
    public System.Uri Address { get; }

    public AddressChengedEventArgs(System.Uri address)
    {
        Address = address;
    }
}
