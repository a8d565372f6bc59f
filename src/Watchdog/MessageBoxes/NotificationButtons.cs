/*
 * Lists the button sets a notification can show, stored as uint values.
 */
namespace Watchdog.MessageBoxes;

public enum NotificationButtons : uint
{
    Ok = 0x00000000,
    OkCancel = 0x00000001,
    YesNo = 0x00000004
}
