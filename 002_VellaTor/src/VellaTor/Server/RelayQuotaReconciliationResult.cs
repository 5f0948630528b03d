namespace VellaTor.Server;

/// <summary>
/// Staged bytes the metadata ledger records against the bytes actually found in staged blob
/// storage. <see cref="ReasonCode"/> names the direction of a drift: "in_sync",
/// "ledger_above_storage" (rows for payloads that are gone) or "storage_above_ledger" (payloads
/// no row accounts for).
/// </summary>
internal sealed record RelayQuotaReconciliationResult(
    long LedgerBytes,
    long ActualBytes,
    long DriftBytes,
    bool HasDrift,
    string ReasonCode)
{
    internal static RelayQuotaReconciliationResult Create(long ledgerBytes, long actualBytes)
    {
        var ledger = Math.Max(0, ledgerBytes);
        var actual = Math.Max(0, actualBytes);
        var drift = ledger >= actual ? ledger - actual : actual - ledger;
        var reason = drift == 0
            ? "in_sync"
            : ledger > actual ? "ledger_above_storage" : "storage_above_ledger";
        return new RelayQuotaReconciliationResult(ledger, actual, drift, drift != 0, reason);
    }
}
