/*
 * Holds one option key whose value equals its own identifier through nameof.
 */
namespace Galdelin.Kiosk.Integration.Api.Consts;

public static class RequestOptionsKeys
{
    public const string IgnoreAuthRequestHandler = nameof(IgnoreAuthRequestHandler);
}
