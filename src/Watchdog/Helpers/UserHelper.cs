/*
 * Returns the account name to treat as the session owner: SUDO_USER when set and non-empty,
 * otherwise the process user, which may be root.
 */
namespace Watchdog.Helpers;

public static class UserHelper
{
    /// <summary>
    /// Возвращает имя пользователя, который реально владеет текущей сессией (или sudo-пользователя).
    /// </summary>
    public static string GetEffectiveUser()
    {
        // Сначала пробуем SUDO_USER (если запускали под sudo)
        string? sudoUser = Environment.GetEnvironmentVariable("SUDO_USER");
        if (!string.IsNullOrEmpty(sudoUser))
            return sudoUser;

        // Затем стандартное имя (может быть root)
        return Environment.UserName;
    }
}
