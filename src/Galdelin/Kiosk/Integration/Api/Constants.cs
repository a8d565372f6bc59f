/*
 * Defines one string constant for the authorization request header, so every caller uses the same
 * header name.
 */
using System.Runtime.CompilerServices;

namespace Galdelin.Kiosk.Integration.Api;

public static class Constants
{
    /// <summary>
    /// Заголовок запроса для авторизации в api s-16
    /// </summary>
    public const string RequestAuthHeader = "City24Auth";
}
