/*
 * Static access to the host's service provider for code that is not created by it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Galdelin.Kiosk.Utilities.Common.DI;

public static class DependencyManager
{
    public static IServiceProvider? Container { get; set; }

    public static T? Resolve<T>() => Container == null ? default : Container.GetService<T>();
}
