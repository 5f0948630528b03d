using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// How a failed send, share upload or revoke is told: a plain-language cause for the user (never
/// the exception's own text), whether trying again can help, and for diagnostics a cause class and
/// the exception type chain (types only, no message text).
/// </summary>
internal static class SendFailureText
{
    /// <summary>The failure line for one file: its name and the plain cause.</summary>
    public static string For(Exception ex, string fileName)
        => string.IsNullOrWhiteSpace(fileName) ? PlainCause(ex) : $"{fileName}: {PlainCause(ex)}";

    public static string PlainCause(Exception ex) => CauseClass(ex) switch
    {
        "network" => Loc.T("Main_CannotReachServer"),
        "too_large" => Loc.T("Send_Failure_TooLarge"),
        "local_unreadable" => Loc.T("Send_Failure_Unreadable"),
        _ => Loc.T("Send_TransferFailed"),
    };

    /// <summary>A network failure or an unexpected one may pass on a retry; a local refusal will not.</summary>
    public static bool IsRetryable(Exception ex) => CauseClass(ex) is not ("too_large" or "local_unreadable");

    /// <summary>network, too_large, local_unreadable or unexpected.</summary>
    public static string CauseClass(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is ManualTransferE2eFileTooLargeException or ClipboardBundleTooLargeException)
                return "too_large";
        }
        if (TransientNetworkError.Is(ex))
            return "network";
        if (ex is UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException
            || ex is IOException && ex.InnerException is null)
            return "local_unreadable";
        return "unexpected";
    }

    /// <summary>The exception's type and its inner exceptions' types, outermost first ("A>B>C").</summary>
    public static string TypeChain(Exception ex)
    {
        var names = new List<string>();
        for (var current = ex; current is not null && names.Count < 6; current = current.InnerException)
            names.Add(current.GetType().Name);
        return string.Join(">", names);
    }
}
