/*
 * Stand-in for SharpHook's SharpHook.Data.KeyCode (the SharpHook package is not served here).
 * Only the keys that HotkeyManager.FriendlyName names and that GlobalHotkeyService registers
 * (F1, F2, F4, F5) have members; every other key is reported as VcUndefined, so holding any
 * other key still keeps a combination from matching exactly.
 */
namespace SharpHook.Data;

public enum KeyCode
{
    VcUndefined = 0,

    VcF1,
    VcF2,
    VcF4,
    VcF5,

    VcLeftShift,
    VcRightShift,
    VcLeftControl,
    VcRightControl,
    VcLeftAlt,
    VcRightAlt,
    VcLeftMeta,
    VcRightMeta
}
