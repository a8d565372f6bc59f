/*
 * Holds a named system mutex to detect whether another process with the same GUID is already
 * running.
 */
using System.Threading;

namespace Watchdog.Helpers;

public class SingleInstanceManager : IDisposable
{
    private readonly Mutex _mutex;
    private bool _hasHandle;

    public Guid AppGuid { get; private set; }

    public SingleInstanceManager(Guid appGuid)
    {
        AppGuid = appGuid;

        // The "Global\\" prefix makes the name machine-wide across sessions on Windows; the mutex
        // is created unowned and ownership is taken by WaitOne below.
        _mutex = new(
            false,
            $"Global\\App-{AppGuid}",
            out _
        );

        // A zero timeout returns at once: true means this process now owns the mutex, false means
        // another process holds it. A mutex left by a holder that ended without releasing it is
        // owned by this process once the abandoned exception is thrown.
        try
        {
            _hasHandle = _mutex.WaitOne(0, false);
        }
        catch (AbandonedMutexException)
        {
            _hasHandle = true;
        }
    }

    public bool IsSingleInstance => _hasHandle;

    /// <summary>
    /// Releases mutex handle if held by this process.
    /// </summary>
    public void Release()
    {
        if (_hasHandle)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ObjectDisposedException)
            {
            }
            // Handle the exception explicitly allowed by the MSDN when ReleaseMutex when no handle is held by the caller.
            // See for details: https://learn.microsoft.com/en-us/dotnet/api/system.threading.mutex.releasemutex?view=net-6.0
            catch (ApplicationException)
            {
            }
            // The flag is cleared even when release threw, so a second Release call does nothing.
            _hasHandle = false;
        }
    }

    public void Dispose()
    {
        _mutex.Dispose();
    }
}
