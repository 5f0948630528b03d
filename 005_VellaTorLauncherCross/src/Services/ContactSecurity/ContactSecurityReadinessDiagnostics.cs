/*
 * Tracks one readiness operation per async flow, keeps the first storage failure reported while it
 * runs, and writes one diagnostic line when it ends. Begin makes a new Operation current and links
 * it to the one it replaces. ObserveStorageFailure sends each failure to the operation current in
 * the calling flow. Complete or Failed sets the outcome, and Dispose restores the previous
 * operation and logs.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Transfers;
using SqliteException = Microsoft.Data.Sqlite.SqliteException;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// Short-lived causal context for one public readiness operation. The immutable facts are the exact storage phase,
/// SQLite error taxonomy and refusal or completion outcome. Database paths and exception text stay out by design.
/// </summary>
internal static class ContactSecurityReadinessDiagnostics
{
    /// <summary>
    /// AsyncLocal gives each async flow its own current operation, so concurrent readiness checks
    /// do not see each other's failures.
    /// </summary>
    private static readonly AsyncLocal<Operation?> Current = new();
    private static long _nextOperation;

    internal static Operation Begin()
    {
        // Interlocked.Increment keeps ids unique across threads. The first operation gets id 1.
        var operation = new Operation(Current.Value, Interlocked.Increment(ref _nextOperation));
        Current.Value = operation;
        return operation;
    }

    /// <summary>
    /// If no operation is current in this flow, the failure is dropped.
    /// </summary>
    internal static void ObserveStorageFailure(
        ContactSecurityStoragePhase phase,
        Exception exception) =>
        Current.Value?.Observe(phase, exception);

    internal sealed class Operation : IDisposable
    {
        private readonly Operation? _previous;
        private readonly long _id;
        private StorageFailure? _firstFailure;
        private string _outcome;
        private string _refusal;
        private int _disposed;

        public Operation(Operation? previous, long id)
        {
            _previous = previous;
            _id = id;
            // If neither Complete nor Failed runs before Dispose, the log line shows
            // readiness=Incomplete.
            _outcome = "Incomplete";
            _refusal = "none";
        }

        internal void Observe(
            ContactSecurityStoragePhase phase,
            Exception exception)
        {
            // Failures reported after Dispose are ignored.
            if (Volatile.Read(ref _disposed) != 0) return;
            // Any phase other than these four is recorded as None.
            var safePhase = phase is ContactSecurityStoragePhase.Open
                or ContactSecurityStoragePhase.Migration
                or ContactSecurityStoragePhase.Query
                or ContactSecurityStoragePhase.Mutation
                ? phase
                : ContactSecurityStoragePhase.None;
            // Arms are checked in order, and any unmatched exception counts as Io. Only
            // SqliteException carries error codes.
            var failure = exception switch
            {
                SqliteException sqlite => new StorageFailure(
                    safePhase, "Sqlite", sqlite.SqliteErrorCode,
                    sqlite.SqliteExtendedErrorCode),
                ContactSecurityStorageUnavailableException => new StorageFailure(
                    safePhase, "StorageGuard", null, null),
                UnauthorizedAccessException => new StorageFailure(
                    safePhase, "Access", null, null),
                _ => new StorageFailure(safePhase, "Io", null, null)
            };
            // The first failure wins, even across threads. Later failures in the same operation
            // are discarded.
            Interlocked.CompareExchange(ref _firstFailure, failure, null);
        }

        internal void Complete(bool ready, string? errorCode)
        {
            _outcome = ready ? "Ready" : "Refused";
            _refusal = ready
                ? "none"
                : ManualTransferE2eRefusal.FingerprintCode(
                    ManualTransferE2eRefusal.FromLocalKeySetError(errorCode));
        }

        internal void Failed(Exception exception)
        {
            _outcome = exception is OperationCanceledException ? "Cancelled" : "Threw";
            _refusal = exception is ManualTransferE2eException transfer
                ? ManualTransferE2eRefusal.FingerprintCode(transfer.Code) : "none";
        }

        public void Dispose()
        {
            // The exchange makes Dispose act only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // The previous operation is restored only while this one is still current. An
            // operation disposed out of order leaves the current value alone.
            if (ReferenceEquals(Current.Value, this)) Current.Value = _previous;
            var failure = Volatile.Read(ref _firstFailure);
            // Ready with no failure logs nothing. Refused, Cancelled, Threw, Incomplete, or any
            // recorded failure writes a line.
            if (failure is null && _outcome == "Ready") return;

            // Missing SQLite codes are logged as "none".
            var primary = failure?.Primary?.ToString(CultureInfo.InvariantCulture) ?? "none";
            var extended = failure?.Extended?.ToString(CultureInfo.InvariantCulture) ?? "none";
            Diagnostics.DiagLog.Write(FormattableString.Invariant($"[CONTACT-SECURITY-DIAG] operation={_id} phase={failure?.Phase.ToString() ?? "None"} kind={failure?.Kind ?? "None"} sqlite-primary={primary} sqlite-extended={extended} readiness={_outcome} refusal={_refusal}"));
        }

        private sealed record StorageFailure(
            ContactSecurityStoragePhase Phase,
            string Kind,
            int? Primary,
            int? Extended);
    }
}
