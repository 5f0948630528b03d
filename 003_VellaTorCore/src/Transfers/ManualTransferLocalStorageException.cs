using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Transfers;

/// <summary>
/// This device's own storage failed while handling a transfer (disk full, permission, I/O
/// error): not the relay's or the sender's fault, and not a reason to refuse the transfer.
/// </summary>
public sealed class ManualTransferLocalStorageException : IOException
{
    public ManualTransferLocalStorageException(string operation, IOException inner)
        : base($"Local storage failed while trying to {operation}.", inner)
    {
        Operation = operation;
        HResult = inner.HResult;
    }

    /// <summary>What was being done, for example "stage the download".</summary>
    public string Operation { get; }

    /// <summary>Wraps an I/O failure; an exception that already is one is returned as it is.</summary>
    public static ManualTransferLocalStorageException From(IOException error, string operation)
    {
        ArgumentNullException.ThrowIfNull(error);
        return error as ManualTransferLocalStorageException ?? new ManualTransferLocalStorageException(operation, error);
    }

    /// <summary>Reports the failure class (operation and inner exception type), never paths or content.</summary>
    public static void Report(ManualTransferLocalStorageException error)
    {
        ArgumentNullException.ThrowIfNull(error);
        var kind = error.InnerException?.GetType().Name ?? nameof(IOException);
        Telemetry.CaptureNotice(
            $"Manual transfer local storage failed ({error.Operation}, {kind}).",
            "manual-transfer",
            "manual-transfer-local-storage", error.Operation, kind);
    }
}
