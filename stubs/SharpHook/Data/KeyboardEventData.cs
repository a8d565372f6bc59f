/*
 * Stand-in for SharpHook's SharpHook.Data.KeyboardEventData: the key a keyboard event is about.
 */
namespace SharpHook.Data;

public readonly struct KeyboardEventData
{
    public KeyboardEventData(KeyCode keyCode)
    {
        KeyCode = keyCode;
    }

    public KeyCode KeyCode { get; }
}
