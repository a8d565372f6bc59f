/*
 * A request path relative to the client's BaseAddress, with optional query parameters. The leading
 * '/' of the path is dropped: "/v1.0/x" against "http://host/api/" would give "http://host/v1.0/x"
 * and lose the "/api/" part, while "v1.0/x" gives "http://host/api/v1.0/x". It turns into its
 * string wherever a request URI is expected.
 */
using System.Globalization;
using Microsoft.AspNetCore.WebUtilities;

namespace Watchdog.App.Services.Api.Integration.Clients.Base;

public class UrlBuilder
{
    private readonly string _path;
    private readonly List<KeyValuePair<string, string?>> _query = [];

    public UrlBuilder(string path)
    {
        _path = path.TrimStart('/');
    }

    public UrlBuilder Query<T>(string name, T value)
    {
        _query.Add(new(name, Convert.ToString(value, CultureInfo.InvariantCulture)));
        return this;
    }

    public override string ToString() => QueryHelpers.AddQueryString(_path, _query);

    public static implicit operator string(UrlBuilder url) => url.ToString();
}
