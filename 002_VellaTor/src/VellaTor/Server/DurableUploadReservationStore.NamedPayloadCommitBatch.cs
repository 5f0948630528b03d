using System.Data.Common;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Commits several named-payload reservations inside the caller's transaction, one after
    /// another in the given order (see <see cref="TransferNamedPayloadToCommittedInTransactionAsync"/>).
    /// The first that cannot commit throws, and the caller's rollback undoes the ones before it.
    /// </summary>
    public static async Task TransferNamedPayloadsToCommittedInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        IReadOnlyList<DurableNamedPayloadCommit> commits,
        CancellationToken cancellationToken = default)
    {
        foreach (var commit in commits)
        {
            await TransferNamedPayloadToCommittedInTransactionAsync(
                connection,
                transaction,
                commit.Scope,
                commit.OperationId,
                commit.WriterId ?? throw new InvalidOperationException("A named payload commit needs its writer lease."),
                cancellationToken);
        }
    }
}
