/*
 * Part of the stand-in for the SharpHook package: the libX11 calls TaskPoolGlobalHook polls the
 * keyboard with, and the keysyms it turns into KeyCode members.
 */
using System.Runtime.InteropServices;
using SharpHook.Data;

namespace SharpHook;

internal static class X11
{
    private const string LibX11 = "libX11.so.6";

    /// <summary>
    /// Opens the display named by DISPLAY when name is null; gives 0 when it cannot be opened.
    /// </summary>
    [DllImport(LibX11)]
    public static extern nint XOpenDisplay(string? name);

    [DllImport(LibX11)]
    public static extern int XCloseDisplay(nint display);

    /// <summary>
    /// Fills 32 bytes, one bit per X key code (bit i of byte n is key code n * 8 + i), set while
    /// that key is down.
    /// </summary>
    [DllImport(LibX11)]
    public static extern int XQueryKeymap(nint display, [Out] byte[] keys);

    /// <summary>
    /// Called when the connection to the display breaks, in place of libX11's default, which
    /// ends the whole process; once it returns, calls on that display do nothing.
    /// </summary>
    public delegate void IOErrorExitHandler(nint display, nint userData);

    /// <summary>
    /// Process-wide, called before the exit handler; libX11's default prints and ends the process.
    /// </summary>
    public delegate int IOErrorHandler(nint display);

    [DllImport(LibX11)]
    public static extern nint XSetIOErrorHandler(IOErrorHandler handler);

    [DllImport(LibX11)]
    public static extern void XSetIOErrorExitHandler(nint display, IOErrorExitHandler handler, nint userData);

    [DllImport(LibX11)]
    public static extern nuint XkbKeycodeToKeysym(nint display, uint keycode, int group, int level);

    /// <summary>
    /// Maps the unshifted keysym of a key (group 0, level 0) to its KeyCode member.
    /// </summary>
    public static KeyCode ToKeyCode(nuint keysym) => keysym switch
    {
        0xFFBE => KeyCode.VcF1,
        0xFFBF => KeyCode.VcF2,
        0xFFC1 => KeyCode.VcF4,
        0xFFC2 => KeyCode.VcF5,
        0xFFE1 => KeyCode.VcLeftShift,
        0xFFE2 => KeyCode.VcRightShift,
        0xFFE3 => KeyCode.VcLeftControl,
        0xFFE4 => KeyCode.VcRightControl,
        0xFFE9 => KeyCode.VcLeftAlt,
        0xFFEA => KeyCode.VcRightAlt,
        0xFFEB => KeyCode.VcLeftMeta,  // Super_L
        0xFFEC => KeyCode.VcRightMeta, // Super_R
        _ => KeyCode.VcUndefined
    };
}
