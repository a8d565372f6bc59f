/*
 * The number of commands waiting at the server.
 */
namespace Garvifen.BusinessObjects.Watchdog;

public class WatchDogCommandCount
{
    public int Count { get; set; }
}
