/*
 * Writes the final state of a multi-hash body command by forwarding to
 * ConsumeCompleteMultiHashBodyCommandAsync within the caller's connection and transaction. One
 * overload passes a named-payload hold state through; the other refuses commands that carry
 * effects.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Durable WAL-visible authority for every owner that must keep readable
/// current-format payload bytes. Historical formats are cleared by PlanRecoveryAsync.
/// </summary>
internal static partial class DurableUploadReservationStore
{
    public static Task WriteMultiHashBodyCommandStateAsync(
        DbConnection connection,
        DbTransaction transaction,
        MultiHashBodyCommandToken command,
        MultiHashBodyCommandState state,
        UploadFailureKind failureKind,
        string reason,
        string hashBlobWriterId,
        CancellationToken ct)
    {
        // The pattern matches only a non-null, non-empty EffectIds, so null and empty arrays pass.
        // Any effect ids require the overload that takes a NamedPayloadSetHoldState.
        if (command.EffectIds is { Length: not 0 })
        {
            throw new ArgumentException("Named-payload body command effects require their configured hold state.");
        }

        return ConsumeCompleteMultiHashBodyCommandAsync(
            connection,
            transaction,
            command,
            state,
            failureKind,
            reason,
            hashBlobWriterId,
            ct);
    }

    public static Task WriteMultiHashBodyCommandStateAsync(
        DbConnection connection,
        DbTransaction transaction,
        MultiHashBodyCommandToken command,
        MultiHashBodyCommandState state,
        UploadFailureKind failureKind,
        string reason,
        string hashBlobWriterId,
        NamedPayloadSetHoldState namedPayloadHoldState,
        CancellationToken ct)
    {
        // No EffectIds check is made here; the hold state travels with the command to the
        // consumer.
        return ConsumeCompleteMultiHashBodyCommandAsync(
            connection,
            transaction,
            command,
            state,
            failureKind,
            reason,
            hashBlobWriterId,
            namedPayloadHoldState,
            ct);
    }
}
