/*
 * Holds one refresh state per transfer source and derives summary flags from them. The six contact
 * and batch sources default to NotSupported, so callers that pass only the first three get those
 * treated as unasked. Each flag reads every source through AllSources, which builds a new array on
 * each access.
 */
using System.Linq;

namespace VellaTor.Launcher.Cross.State
{
    public readonly record struct TransferRefreshSources(
        TransferSourceRefreshState Manual,
        TransferSourceRefreshState Clipboard,
        TransferSourceRefreshState ShareLinks,
        TransferSourceRefreshState ContactSent = TransferSourceRefreshState.NotSupported,
        TransferSourceRefreshState ContactIncoming = TransferSourceRefreshState.NotSupported,
        TransferSourceRefreshState ContactOffers = TransferSourceRefreshState.NotSupported,
        TransferSourceRefreshState OwnBatches = TransferSourceRefreshState.NotSupported,
        TransferSourceRefreshState ContactBatches = TransferSourceRefreshState.NotSupported,
        TransferSourceRefreshState BatchRecovery = TransferSourceRefreshState.NotSupported)
    {
        /// <summary>
        /// Every source except BatchRecovery starts as Loading; BatchRecovery is NotSupported, so
        /// it never holds IsComplete back.
        /// </summary>
        public static TransferRefreshSources NothingAskedYet { get; } = new(
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.Loading,
            TransferSourceRefreshState.NotSupported);

        private TransferSourceRefreshState[] AllSources => new[]
        {
            Manual,
            Clipboard,
            ShareLinks,
            ContactSent,
            ContactIncoming,
            ContactOffers,
            OwnBatches,
            ContactBatches,
            BatchRecovery
        };
        public bool HasAuthenticationFailure =>
            AllSources.Any(static state => state == TransferSourceRefreshState.Unauthenticated);
        public bool IsSuperseded =>
            AllSources.Any(static state => state == TransferSourceRefreshState.Superseded);
        /// <summary>
        /// Complete requires each source to be Succeeded or NotSupported, with at least one
        /// Succeeded; a set that is entirely NotSupported is not complete and ends up as Error in
        /// the reducer.
        /// </summary>
        public bool IsComplete =>
            AllSources.All(static state =>
                state is TransferSourceRefreshState.Succeeded or TransferSourceRefreshState.NotSupported)
            && AllSources.Any(static state => state == TransferSourceRefreshState.Succeeded);
    }
}
