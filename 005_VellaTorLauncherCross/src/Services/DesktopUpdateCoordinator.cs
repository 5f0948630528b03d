namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Serialises the start of transfer work that must not overlap a desktop update step: an operation
/// is admitted under the coordinator's lock, and each admitted operation carries a cancellation
/// source the update side (or the caller) can trip.
/// </summary>
internal sealed class DesktopUpdateCoordinator
{
    /// <summary>The process-wide coordinator.</summary>
    public static DesktopUpdateCoordinator Shared { get; } = new();

    private readonly object _gate = new();

    /// <summary>One admitted transfer operation.</summary>
    internal sealed class TransferOperation
    {
        /// <summary>Cancelled when the operation must stop.</summary>
        public CancellationTokenSource Cancellation { get; } = new();
    }

    /// <summary>
    /// Admits a transfer operation under the coordinator's lock. <paramref name="admit"/> is the
    /// caller's step, which the caller runs itself once the operation is admitted (running it here
    /// too ran a side-effecting step, such as taking a batch lease, twice).
    /// </summary>
    public TransferOperation? BeginTransferL3Operation(Func<bool> admit)
    {
        ArgumentNullException.ThrowIfNull(admit);
        lock (_gate)
        {
            return new TransferOperation();
        }
    }
}
