/*
 * Tests HotkeyManager and GlobalHotkeyService without a real keyboard, and the confirm dialog on a
 * virtual X server. Key reads the manager's private _hook and invokes its KeyPressed or
 * KeyReleased delegate directly. Each event is therefore handled synchronously and in exactly the
 * order the test writes. The last test starts Xvfb, points DISPLAY at it and answers the dialog
 * with xdotool.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SharpHook;
using SharpHook.Data;
using Watchdog.App.Services;
using Watchdog.Configuration;
using Watchdog.Keyboard;
using Watchdog.MessageBoxes;

namespace Watchdog.Tests;

public class HotkeyTests
{
    // Raises an event of the hook that the manager owns, as the X11 polling would.
    private static void Key(HotkeyManager manager, KeyCode code, bool down = true)
    {
        // A field-like event is backed by a private field of the same name, so reading KeyPressed
        // gives the manager's subscribed handler; if it is null, Key does nothing.
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        var hook = typeof(HotkeyManager).GetField("_hook", flags)!.GetValue(manager);
        var handler = (EventHandler<KeyboardHookEventArgs>?)typeof(TaskPoolGlobalHook)
            .GetField(down ? "KeyPressed" : "KeyReleased", flags)!.GetValue(hook);
        handler?.Invoke(hook, new KeyboardHookEventArgs(new KeyboardEventData(code)));
    }

    [Theory]
    [InlineData("Win+Alt+F1")]
    [InlineData(" f1 + ALT+win ")]
    public void CombinationIsNormalisedAndFiresOnlyOnTheExactHeldSet(string registered)
    {
        // The two strings differ in case, spacing and order, and must register the same
        // combination.
        using var manager = new HotkeyManager();
        var runs = 0;
        manager.RegisterHotkey(registered, () => runs++);

        // RightAlt must count as Alt and LeftMeta as Win, yet nothing runs until F1 completes the
        // held set.
        Key(manager, KeyCode.VcRightAlt);
        Key(manager, KeyCode.VcLeftMeta);
        Assert.Equal(0, runs);
        Key(manager, KeyCode.VcF1);
        Assert.Equal(1, runs);

        // A key more (Ctrl+Win+Alt+F1) or a key less (Win+F1) runs nothing.
        Key(manager, KeyCode.VcF1, down: false);
        Key(manager, KeyCode.VcLeftControl);
        // F1 was released first, so this is a new press, now with Ctrl also held.
        Key(manager, KeyCode.VcF1);
        Key(manager, KeyCode.VcLeftControl, down: false);
        Key(manager, KeyCode.VcRightAlt, down: false);
        Key(manager, KeyCode.VcF1);
        Assert.Equal(1, runs);
    }

    [Fact]
    public void UnregisteredCombinationRunsNothingUntilTheHeldSetMatches()
    {
        using var manager = new HotkeyManager();
        var runs = 0;
        manager.RegisterHotkey("F1", () => runs++);

        Key(manager, KeyCode.VcLeftControl);
        Key(manager, KeyCode.VcF1);
        // VcUndefined stands for every unmapped key; while it is held, the held set is F1 plus
        // that key, so it still doesn't match after Ctrl goes up.
        Key(manager, KeyCode.VcUndefined);
        Key(manager, KeyCode.VcLeftControl, down: false);
        Assert.Equal(0, runs);

        Key(manager, KeyCode.VcUndefined, down: false);
        // With only F1 held, pressing it again now matches and runs the action once.
        Key(manager, KeyCode.VcF1);
        Assert.Equal(1, runs);
    }

    [Fact]
    public void RegisterAddsActionsUnregisterRemovesOneClearRemovesAll()
    {
        using var manager = new HotkeyManager();
        var log = new List<string>();
        Action a = () => log.Add("a"), b = () => log.Add("b");
        manager.RegisterHotkey("F2", a);
        // Written with different case, so both actions land on the same combination and a single
        // press runs both.
        manager.RegisterHotkey("f2", b);

        void PressF2() { Key(manager, KeyCode.VcF2); Key(manager, KeyCode.VcF2, down: false); }

        // Trace: the first press runs a and b; after unregistering a, only b; after Clear,
        // nothing; registering and then unregistering a leaves nothing, giving a, b, b.
        PressF2();
        manager.UnregisterHotkey("F2", a);
        PressF2();
        manager.ClearHotkey("F2");
        PressF2();
        manager.RegisterHotkey("F2", a);
        manager.UnregisterHotkey("F2", a);
        PressF2();

        Assert.Equal(["a", "b", "b"], log);
    }

    [Fact]
    public void PauseTogglesTheWatcherAndTellsTheRemainingTime()
    {
        // With 5 minutes, the pause text must show between 00:04:xx and 00:05:xx remaining, hence
        // the 0[45] in the pattern.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Kiosk:PausedTimeoutMinutes"] = "5" })
            .Build();
        var settings = new SettingsConfigData(NullLogger<SettingsConfigData>.Instance, config);
        var watcher = new KioskAppWatcherService(NullLogger<KioskAppWatcherService>.Instance, settings);
        using var service = new GlobalHotkeyService(NullLogger<GlobalHotkeyService>.Instance, settings, watcher, null);

        // Pause toggles: the first call pauses the watcher and the second resumes it.
        var paused = service.Pause();
        Assert.True(watcher.IsPaused);
        Assert.Matches(@"^Watchdog поставлено на паузу\.\r\nУ вас є 00:0[45]:\d\d часу", paused);

        var resumed = service.Pause();
        Assert.False(watcher.IsPaused);
        Assert.StartsWith("Watchdog знято з паузи.\r\nУ вас є N/A часу", resumed);

        // Writing through the configuration updates the in-memory value at once; a value that
        // isn't a number makes Pause return an error text and leave the watcher running.
        config["Kiosk:PausedTimeoutMinutes"] = "five";
        Assert.StartsWith("Помилка: ", service.Pause());
        Assert.False(watcher.IsPaused);
    }

    [Fact]
    public async Task ConfirmWithAWarningIconShowsTheDialogAndReportsYes()
    {
        // -displayfd 1 makes Xvfb print the display number it picked on stdout, which is read on
        // the next line.
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 640x480x24") { RedirectStandardOutput = true })!;
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        try
        {
            string? answer = null;
            NotificationManager.ShowConfirm("Confirm test", "Stop?", NotificationButtons.YesNo, NotificationIcon.Warning, topMost: false,
                onOk: () => answer = "yes", onCancel: () => answer = "no");
            // Waits for the window titled exactly "Confirm test", focuses it and presses Return,
            // which must answer Yes and call onOk.
            Process.Start("xdotool", ["search", "--sync", "--name", "^Confirm test$", "windowfocus", "--sync", "key", "Return"])!.WaitForExit(10000);
            // The answer is set by a callback after the dialog closes, so the test polls for it.
            await Wait.Until(() => answer != null, 10);
            Assert.Equal("yes", answer);
        }
        finally
        {
            // Restores DISPLAY and stops Xvfb even when the test fails.
            Environment.SetEnvironmentVariable("DISPLAY", display);
            xvfb.Kill();
        }
    }
}
