/*
 * Answers the kiosk's IPC requests: status is always the fixed "ok", version comes from the entry
 * assembly, and pause is handed to the hotkey service.
 */
using System.Threading.Tasks;
using Galdelin.Kiosk.Ipc.Interfaces;
using Watchdog.App.Managers;
using Watchdog.App.Services;

namespace Watchdog.Ipc;

public class WatchdogCommands(GlobalHotkeyService globalHotkeyService) : IWatchdogCommands
{
    public async Task<string?> GetStatusAsync()
    {
        return "ok";
    }

    public async Task<string?> GetVersionAsync()
    {
        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }

    public async Task<string> PauseWatchdogAsync()
    {
        // "error" is returned only when the injected service or its Pause result is null.
        return globalHotkeyService?.Pause() ?? "error";
    }
}
