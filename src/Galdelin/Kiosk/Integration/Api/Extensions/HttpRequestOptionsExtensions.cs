/*
 * Reads and writes typed per-request options on HttpRequestMessage.Options. This includes the
 * boolean flag that tells the auth handler to skip a request. Every method tolerates a null
 * message: setters do nothing, and readers return false because a null result from ?. fails the
 * "is true" test.
 */
using Galdelin.Kiosk.Integration.Api.Consts;

namespace Galdelin.Kiosk.Integration.Api.Extensions
{
    public static class HttpRequestOptionsExtensions
    {
        public static void SetOptionValue<TValue>(this HttpRequestMessage requestMessage, string key, TValue value)
        {
            requestMessage?.Options.Set(
                new HttpRequestOptionsKey<TValue>(key),
                value);
        }

        public static bool HasOption<TValue>(this HttpRequestMessage requestMessage, string key)
        {
            return requestMessage?.Options.TryGetValue(
                new HttpRequestOptionsKey<TValue>(key),
                out _) is true;
        }

        public static bool TryGetOption<TValue>(this HttpRequestMessage requestMessage, string key, out TValue value)
        {
            value = default!;

            // TryGetValue also returns false when the stored value is not a TValue. A key set as
            // bool and read as string therefore reports as missing.
            return requestMessage?.Options.TryGetValue(
                new HttpRequestOptionsKey<TValue>(key),
                out value!) is true;
        }

        public static void SetIgnoreAuth(this HttpRequestMessage requestMessage)
        {
            requestMessage?.Options.Set(
                new HttpRequestOptionsKey<bool>(RequestOptionsKeys.IgnoreAuthRequestHandler),
                true);
        }

        public static bool IgnoreAuth(this HttpRequestMessage requestMessage)
        {
            // True only when the flag exists and is set to true, so an explicit false behaves like
            // no flag.
            return TryGetOption(
                requestMessage,
                RequestOptionsKeys.IgnoreAuthRequestHandler,
                out bool ignore)
                   && ignore;
        }
    }
}
