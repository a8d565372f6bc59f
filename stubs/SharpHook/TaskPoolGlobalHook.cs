/*
 * Stand-in for SharpHook's SharpHook.TaskPoolGlobalHook (the SharpHook package is not served
 * here), X11 only. RunAsync polls the keyboard state of the X display named by DISPLAY through
 * libX11's XQueryKeymap every PollInterval and, for each key whose state changed since the last
 * poll, raises KeyReleased or KeyPressed (releases first) on the polling thread, one event at a
 * time. A key must therefore be held for at least one poll to be seen. Keys without a KeyCode
 * member count as one VcUndefined key, pressed while any of them is down.
 * RunAsync returns at once: without libX11, without a display, or when the display goes away
 * while polling, its task ends faulted; after Dispose it completes. Dispose stops the polling
 * within one interval.
 */
using SharpHook.Data;

namespace SharpHook;

public sealed class TaskPoolGlobalHook : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);
    private static readonly X11.IOErrorHandler Quiet = _ => 0;

    private readonly CancellationTokenSource _stop = new();
    private int _running;

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public Task RunAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return Task.FromException(new InvalidOperationException("The hook is already running."));

        return Task.Factory.StartNew(Poll, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void Poll()
    {
        try
        {
            var display = X11.XOpenDisplay(null);
            if (display == 0)
                throw new InvalidOperationException($"Cannot open the X display '{Environment.GetEnvironmentVariable("DISPLAY")}'.");

            // A display that goes away while polling ends the task faulted instead of the process.
            var lost = false;
            X11.IOErrorExitHandler onLost = (_, _) => lost = true;
            X11.XSetIOErrorHandler(Quiet);
            try
            {
                X11.XSetIOErrorExitHandler(display, onLost, 0);
            }
            catch (EntryPointNotFoundException)
            {
                // libX11 before 1.7 has no exit handler: there a lost display still ends the process.
            }

            try
            {
                var keys = new byte[32];
                var held = new HashSet<KeyCode>();
                while (!_stop.IsCancellationRequested)
                {
                    X11.XQueryKeymap(display, keys);
                    if (lost)
                        throw new InvalidOperationException("The connection to the X display was lost.");

                    // X key codes run from 8 to 255.
                    var down = new HashSet<KeyCode>();
                    for (var code = 8; code < 256; code++)
                    {
                        if ((keys[code >> 3] & (1 << (code & 7))) != 0)
                            down.Add(X11.ToKeyCode(X11.XkbKeycodeToKeysym(display, (uint)code, 0, 0)));
                    }

                    foreach (var key in held.Except(down))
                        KeyReleased?.Invoke(this, new KeyboardHookEventArgs(new KeyboardEventData(key)));
                    foreach (var key in down.Except(held))
                        KeyPressed?.Invoke(this, new KeyboardHookEventArgs(new KeyboardEventData(key)));
                    held = down;

                    _stop.Token.WaitHandle.WaitOne(PollInterval);
                }
            }
            finally
            {
                X11.XCloseDisplay(display);
                GC.KeepAlive(onLost);
            }
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    public void Dispose()
    {
        // Not disposed: the polling thread may still be waiting on its handle.
        _stop.Cancel();
    }
}
