/*
 * Turns an exception into a one-line summary (Describe) and its first stack frames (Where); each
 * method unwraps the reflection wrappers itself, so either can be called alone or in any order.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace EtabsWebBridge;

// A raw CSI exception travels back to the dashboard as STRING FIELDS, which the browser always flattens
// into one word -- "Exception has been thrown by the target of an invocation." -- with none of the exception
// type, its message, the COM code, or where it was raised. BridgeErrors renders it fully, so a debug log or a
// debug bundle says WHICH call failed and why.
internal static class BridgeErrors {
    // Describe() and Where() MUST unwrap a TargetInvocationException to the exception the CSI call actually
    // threw. Reflection wraps every thrown exception in TargetInvocationException, and the wrapper carries
    // neither an HResult nor the original stack -- so describing it raw would report
    // "TargetInvocationException (0x80131604)" for EVERY CSI failure with not a word on what failed.
    public static string Describe(Exception ex) {
        // The loop peels nested wrappers one layer at a time and stops at a wrapper with no inner
        // exception, describing that wrapper rather than null.
        while (ex is TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;

        // Only COM errors get a code, formatted as eight hex digits, so an HResult of -2147467259
        // reads "(0x80004005)".
        var com = ex is COMException ? $" (0x{ex.HResult:X8})" : "";
        // Trailing periods and spaces are trimmed so "Failed. " becomes "Failed" before the code
        // is appended.
        return ex.GetType().Name + ": " + ex.Message.TrimEnd('.', ' ') + com;
    }

    // HOW it failed: the first frames of the throwing site. A rendered exception conflates two different
    // failures for one setter -- a member-access / double-dispatch bind error is a bridge bug, while an
    // ETABS-side rejection of a valid value is platform behaviour. The stack distinguishes them.
    public static IEnumerable<string> Where(Exception ex, int frames = 4) {
        while (ex is TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;

        // A null trace yields an empty sequence; Trim strips the '\r' left by splitting on '\n',
        // and non-frame lines are skipped before Take counts.
        return (ex.StackTrace ?? "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("at "))
            .Take(frames);
    }
}
