namespace Galdelin.Kiosk.CommonExtentions.ExtensionHelpers;

public static class FuncExtensions
{
    /// <summary>
    /// Awaits the callback when there is one; a null callback completes at once.
    /// </summary>
    public static Task InvokeNullable<T1, T2>(this Func<T1, T2, Task>? func, T1 arg1, T2 arg2)
        => func?.Invoke(arg1, arg2) ?? Task.CompletedTask;
}
