using System.Reflection;
using System.Runtime.InteropServices;

namespace EtabsWebBridge;

/// <summary>
/// A one-line description of what went wrong. The web page's notice is a single line of text, so
/// this doesn't say "something failed": it says what failed and — for a COM error — the number it
/// gave back. That number is the whole diagnostic: 0x80004005 is "the call was refused".
///
/// `MethodInfo.Invoke` wraps every exception it calls through — so without unwrapping, every
/// error says the program failed on "TargetInvocationException". It can be more than one layer
/// deep; every layer is taken off.
///
/// <see cref="Where"/> then keeps the first few frames of the .NET call stack of that exception.
/// </summary>
internal static class BridgeErrors
{
    /// <summary>
    /// The message loses its trailing period and spaces so the caller can append its own
    /// punctuation; the hex code is added only for COM errors.
    /// </summary>
    public static string Describe (Exception exception)
    {
        var error = Flatten (exception);
        var hr = error is COMException
            ? $" (0x{error.HResult:X8})"
            : "";

        return $"{error.GetType().Name}: {error.Message.TrimEnd ('.', ' ')}{hr}";
    }

    /// <summary>
    /// The first "at …" frames of the unwrapped exception's stack trace.
    /// </summary>
    public static IEnumerable<string> Where (Exception exception, int frames = 4) =>
        (Flatten (exception).StackTrace ?? "")
        .Split ('\n')
        .Select (l => l.Trim ())
        .Where (l => l.StartsWith ("at "))
        .Take (frames);

    /// <summary>
    /// Peels every TargetInvocationException layer that has an inner exception; one without an
    /// inner exception is returned as it stands.
    /// </summary>
    static Exception Flatten (Exception exception)
    {
        while (exception is TargetInvocationException && exception.InnerException != null)
            exception = exception.InnerException;

        return exception;
    }
}
