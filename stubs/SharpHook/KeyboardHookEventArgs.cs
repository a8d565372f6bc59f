/*
 * Stand-in for SharpHook's SharpHook.KeyboardHookEventArgs: what KeyPressed and KeyReleased of
 * TaskPoolGlobalHook hand to their handlers.
 */
using SharpHook.Data;

namespace SharpHook;

public sealed class KeyboardHookEventArgs : EventArgs
{
    public KeyboardHookEventArgs(KeyboardEventData data)
    {
        Data = data;
    }

    public KeyboardEventData Data { get; }
}
