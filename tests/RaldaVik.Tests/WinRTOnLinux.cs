using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace RaldaVik.Tests;

/// <summary>
/// WinRT calls throw off Windows and the app's code catches them. CsWinRT's module object is left
/// half-built by the first such call, though, and its finalizer then throws DllNotFoundException on
/// the finalizer thread, which would end the test run: off Windows that exception counts as handled.
/// </summary>
internal static class WinRTOnLinux
{
    [ModuleInitializer]
    internal static void Init() =>
        ExceptionHandling.SetUnhandledExceptionHandler(e =>
            !OperatingSystem.IsWindows() && e is DllNotFoundException && e.StackTrace?.Contains("WinRT") == true);
}
