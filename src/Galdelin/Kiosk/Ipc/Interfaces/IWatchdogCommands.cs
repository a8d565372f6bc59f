namespace Galdelin.Kiosk.Ipc.Interfaces;

/// <summary>
/// What the kiosk may ask the watchdog over its pipe; the CLI offers the same commands.
/// </summary>
public interface IWatchdogCommands
{
    Task<string?> GetStatusAsync();

    Task<string?> GetVersionAsync();

    Task<string> PauseWatchdogAsync();
}
