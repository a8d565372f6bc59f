namespace Galdelin.Kiosk.Common.Event.EventGroups;

/// <summary>
/// Why the kiosk application is asked to close; sent by name over IPC.
/// </summary>
public enum ExitReason
{
    Update
}
