/*
 * Shows blocking desktop dialogs on a background task so callers return at once: Windows uses the
 * Win32 MessageBoxW call, Linux launches zenity and optionally wmctrl to keep the dialog above
 * other windows. ShowConfirm maps the user's choice to an onOk or onCancel callback, which then
 * runs on that background thread, not on the caller's. On Linux both methods hand DISPLAY and
 * XAUTHORITY to the child processes, taken from the environment or from the effective user's home
 * folder, so dialogs can reach the X session even when the watchdog's own environment lacks them.
 * On other operating systems neither method shows anything.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;

namespace Watchdog.MessageBoxes;

public static class NotificationManager
{
    // Win32 MessageBox типы
    private const int IDOK = 1, IDCANCEL = 2, IDYES = 6, IDNO = 7;
    /// <summary>
    /// Extra style bits OR-ed into the box type when topMost is set: system-modal, topmost and
    /// foreground, so the box opens in front of other windows.
    /// </summary>
    private const uint MB_SYSTEMMODAL = 0x00001000;
    private const uint MB_TOPMOST = 0x00040000;
    private const uint MB_FOREGROUND = 0x00010000;

    /// <summary>
    /// Unicode entry point, so non-ASCII titles and text reach the dialog unchanged.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(
        nint hWnd,
        string text,
        string caption,
        uint type
    );

    /// <summary>
    /// Показывает окно с кнопками (Yes/No или OK/Cancel).
    /// После закрытия окна вызывает onOk, если нажата Yes/OK, и onCancel – если No/Cancel.
    /// </summary>
    /// <param name="title">Заголовок окна.</param>
    /// <param name="message">Текст сообщения.</param>
    /// <param name="buttons">Набор кнопок (например, OkCancel или YesNo).</param>
    /// <param name="icon">Иконка (Question, Information, Warning, Error).</param>
    /// <param name="topMost">Поверх всех окон.</param>
    /// <param name="onOk">Действие при нажатии Yes/OK.</param>
    /// <param name="onCancel">Действие при нажатии No/Cancel.</param>
    public static void ShowConfirm(
        string title,
        string message,
        NotificationButtons buttons = NotificationButtons.OkCancel,
        NotificationIcon icon = NotificationIcon.Question,
        bool topMost = true,
        Action? onOk = null,
        Action? onCancel = null)
    {
        // The task is discarded, so the method returns before the user answers and the outcome is
        // known only through the callbacks.
        _ = Task.Run(() =>
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Собираем флаги для MessageBox
                uint type = (uint)buttons | (uint)icon;
                // buttons and icon are cast and OR-ed directly into the MessageBox type, so their
                // numeric values are exactly what Win32 receives.
                if (topMost)
                    type |= MB_SYSTEMMODAL | MB_TOPMOST | MB_FOREGROUND;

                // Вызываем модальное окно (блокирует поток до закрытия)
                int result = MessageBoxW(nint.Zero, message, title, type);

                // MessageBoxW blocks this pool thread until the box closes; IDOK (1) or IDYES (6)
                // runs onOk, and any other result, such as IDCANCEL (2), IDNO (7) or 0 from a
                // failed call, runs onCancel.
                if (result == IDOK || result == IDYES)
                    onOk?.Invoke();
                else
                    onCancel?.Invoke();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                bool answered = false;
                try
                {
                    // Преобразуем тип окна
                    string zenityType = buttons switch
                    {
                        NotificationButtons.OkCancel => "--question",
                        NotificationButtons.YesNo => "--question",
                        _ => "--info"
                    };

                    // Преобразуем иконку: the dialog type is already set above, so the icon goes
                    // in as --icon-name, and zenity gets one dialog type only.
                    string zenityIcon = icon switch
                    {
                        NotificationIcon.Warning => "--icon-name=dialog-warning",
                        NotificationIcon.Error => "--icon-name=dialog-error",
                        NotificationIcon.Information => "--icon-name=dialog-information",
                        _ => "--icon-name=dialog-question"
                    };

                    // Arguments go through ArgumentList, so a title or message with spaces or
                    // quotes reaches zenity as one argument each without shell quoting; the title
                    // is also what wmctrl uses later to find the window.
                    var args = new[] { zenityType, zenityIcon, $"--title={title}", $"--text={message}", "--width=300", "--modal" };
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "zenity",
                        UseShellExecute = false
                    };
                    foreach (var arg in args)
                        startInfo.ArgumentList.Add(arg);

                    // === КРИТИЧЕСКИ ВАЖНО ДЛЯ КОРРЕКТНОЙ РАБОТЫ В КИОСКЕ ===
                    string display = Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";
                    // DISPLAY falls back to :0, the first local X display, when the watchdog's own
                    // environment lacks it.
                    startInfo.EnvironmentVariables["DISPLAY"] = display;
                    string? xauth = Environment.GetEnvironmentVariable("XAUTHORITY");
                    // When XAUTHORITY is unset the cookie file is looked up in the effective
                    // user's home, e.g. SUDO_USER=kiosk gives /home/kiosk/.Xauthority and root
                    // gives /root/.Xauthority; it is passed on only if that file exists.
                    if (string.IsNullOrEmpty(xauth))
                    {
                        // Пытаемся определить автоматически: если root — /root/.Xauthority, иначе /home/<user>/.Xauthority
                        var user = UserHelper.GetEffectiveUser();
                        // UserHelper here resolves to the nested class at the end of this file.
                        string home = user == "root" ? "/root" : $"/home/{user}";
                        string xauthFull = home + "/.Xauthority";
                        if (System.IO.File.Exists(xauthFull))
                            xauth = xauthFull;
                    }
                    if (!string.IsNullOrEmpty(xauth))
                        startInfo.EnvironmentVariables["XAUTHORITY"] = xauth;

                    // Запускаем процесс
                    using var process = Process.Start(startInfo);

                    // === Поднимаем окно поверх остальных после его появления ===
                    if (topMost)
                    {
                        // Runs alongside the wait below: after 250 ms wmctrl looks up a window by
                        // its title (-r) and adds the above and sticky states, keeping it over
                        // other windows and on every workspace.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(250);
                            var raise = new ProcessStartInfo
                            {
                                FileName = "wmctrl",
                                UseShellExecute = false
                            };
                            raise.ArgumentList.Add("-r");
                            raise.ArgumentList.Add(title);
                            raise.ArgumentList.Add("-b");
                            raise.ArgumentList.Add("add,above,sticky");
                            // The raise process gets the same DISPLAY and XAUTHORITY as zenity, so
                            // both talk to the same X server.
                            raise.EnvironmentVariables["DISPLAY"] = display;
                            if (!string.IsNullOrEmpty(xauth))
                                raise.EnvironmentVariables["XAUTHORITY"] = xauth;
                            Process.Start(raise)?.Dispose();
                        });
                    }

                    // Блокируем текущий поток до закрытия окна zenity
                    process?.WaitForExit();

                    // zenity возвращает 0 при OK/Yes, иначе считаем отменой
                    answered = true;
                    if (process?.ExitCode == 0)
                        onOk?.Invoke();
                    else
                        onCancel?.Invoke();
                }
                catch (Exception ex)
                {
                    // В случае ошибки (например, zenity не установлен) просто вызываем onCancel
                    Log.Warning("[ERROR] " + ex.Message);
                    // A failure to start zenity, or any other exception before the answer, is
                    // logged and treated as cancel; an exception from a callback is only logged, so
                    // one answer runs one callback. Process.Start returning null also ends in
                    // onCancel, because the null ExitCode is not equal to 0.
                    if (!answered)
                        onCancel?.Invoke();
                }
            }
        });
    }

    /// <summary>
    /// Показывает одиночное окно с одной кнопкой OK (и иконкой).
    /// </summary>
    public static void ShowInfo(
        string title,
        string message,
        NotificationIcon icon = NotificationIcon.Information,
        bool topMost = true)
    {
        // Returns at once; nothing reports when the user closes the box.
        _ = Task.Run(() =>
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Win32 MessageBox с одной кнопкой — используем отдельный поток с ApartmentState.STA!
                var thread = new Thread(() =>
                {
                    // Ok (0, MB_OK) is a single OK button, so only the icon bits and the topMost
                    // bits are added.
                    uint type = (uint)NotificationButtons.Ok | (uint)icon;
                    if (topMost)
                        type |= MB_SYSTEMMODAL | MB_TOPMOST | MB_FOREGROUND;
                    MessageBoxW(nint.Zero, message, title, type);
                });
                // The box runs on its own STA thread, which the pool task starts without joining;
                // that thread lives until the box is closed.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                try
                {
                    // Unlike ShowConfirm, no question type is added and an unknown icon falls back
                    // to --info, so zenity shows a plain message box.
                    string zenityIcon = icon switch
                    {
                        NotificationIcon.Warning => "--warning",
                        NotificationIcon.Error => "--error",
                        NotificationIcon.Information => "--info",
                        _ => "--info"
                    };

                    var args = new[] { zenityIcon, $"--title={title}", $"--text={message}", "--width=300", "--modal" };
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "zenity",
                        UseShellExecute = false
                    };
                    foreach (var arg in args)
                        startInfo.ArgumentList.Add(arg);

                    // Тоже добавляем переменные окружения для гарантированного появления окна
                    string display = Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";
                    startInfo.EnvironmentVariables["DISPLAY"] = display;
                    string? xauth = Environment.GetEnvironmentVariable("XAUTHORITY");
                    // Same XAUTHORITY lookup as in ShowConfirm.
                    if (string.IsNullOrEmpty(xauth))
                    {
                        var user = UserHelper.GetEffectiveUser();
                        string home = user == "root" ? "/root" : $"/home/{user}";
                        string xauthFull = home + "/.Xauthority";
                        if (System.IO.File.Exists(xauthFull))
                            xauth = xauthFull;
                    }
                    if (!string.IsNullOrEmpty(xauth))
                        startInfo.EnvironmentVariables["XAUTHORITY"] = xauth;

                    using var process = Process.Start(startInfo);

                    // === Поднимаем окно поверх остальных после его появления ===
                    if (topMost)
                    {
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(250);
                            var raise = new ProcessStartInfo
                            {
                                FileName = "wmctrl",
                                UseShellExecute = false
                            };
                            raise.ArgumentList.Add("-r");
                            raise.ArgumentList.Add(title);
                            raise.ArgumentList.Add("-b");
                            raise.ArgumentList.Add("add,above,sticky");
                            raise.EnvironmentVariables["DISPLAY"] = display;
                            if (!string.IsNullOrEmpty(xauth))
                                raise.EnvironmentVariables["XAUTHORITY"] = xauth;
                            Process.Start(raise)?.Dispose();
                        });
                    }

                    // Waiting only holds the pool task until the dialog closes; the exit code is
                    // ignored because there is no choice to report.
                    process?.WaitForExit();
                }
                catch (Exception ex)
                {
                    // Errors are only logged, since there is no callback to notify.
                    Log.Warning("[ERROR] " + ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Вспомогательный класс для определения “эффективного” пользователя (учитывает sudo).
    /// </summary>
    public static class UserHelper
    {
        /// <summary>
        /// Возвращает имя пользователя, который реально владеет текущей сессией (или sudo-пользователя).
        /// </summary>
        public static string GetEffectiveUser()
        {
            // Сначала пробуем SUDO_USER (если запускали под sudo)
            var sudoUser = Environment.GetEnvironmentVariable("SUDO_USER");
            // An empty SUDO_USER counts as unset, so the process user is returned, which may be
            // root.
            if (!string.IsNullOrEmpty(sudoUser))
                return sudoUser;

            // Затем стандартное имя (может быть root)
            return Environment.UserName;
        }
    }
}
