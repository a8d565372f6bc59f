/*
 * Lists the icons a notification can show, stored as uint values.
 */
namespace Watchdog.MessageBoxes;

public enum NotificationIcon : uint
{
    None = 0x00,
    Question = 0x20,
    Warning = 0x30,
    Error = 0x010,
    Information = 0x40
}
