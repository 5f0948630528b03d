using System;
using System.Linq;

namespace VellaTor.Launcher.Cross.State
{
    /// <summary>
    /// Passive telemetry over the per-source refresh states.
    ///
    /// It owns no timers and never influences rendering; it only remembers since
    /// when each source has been loading.
    /// </summary>
    internal sealed class TransferSourceLoadingWatch
    {
        // Index order is the TransferRefreshSources order, which is
        // also the order TransferRefreshStateReducer's array uses.
        private static readonly string[] Names =
        {
            "Manual", "Clipboard", "ShareLinks",
            "ContactSent", "ContactIncoming", "ContactOffers",
            "OwnBatches", "ContactBatches", "BatchRecovery"
        };
        /// <summary>
        /// One slot per entry in Names; the size must stay equal to the source count.
        /// </summary>
        private readonly DateTimeOffset?[] _loadingSince = new DateTimeOffset?[9];

        public void Reset() => Array.Clear(_loadingSince);

        /// <summary>
        /// Pass fetchedSourcesAsked: false when the Manual, Clipboard and Share Links
        /// sources were not asked; they then count as settled.
        /// </summary>
        public void Observe(
            TransferRefreshSources sources,
            DateTimeOffset nowUtc,
            bool fetchedSourcesAsked = true)
        {
            // Fetched sources that were not asked would otherwise stay Loading and look stalled,
            // so they are treated as settled here.
            if (!fetchedSourcesAsked)
            {
                sources = sources with
                {
                    Manual = TransferSourceRefreshState.Succeeded,
                    Clipboard = TransferSourceRefreshState.Succeeded,
                    ShareLinks = TransferSourceRefreshState.Succeeded
                };
            }
            var states = new[]
            {
                sources.Manual,
                sources.Clipboard,
                sources.ShareLinks,
                sources.ContactSent,
                sources.ContactIncoming,
                sources.ContactOffers,
                sources.OwnBatches,
                sources.ContactBatches,
                sources.BatchRecovery
            };
            for (var i = 0; i < states.Length; i++)
            {
                // ??= keeps the first time loading was seen, so repeated observations do not
                // restart the clock. Any other state clears the slot.
                if (states[i] == TransferSourceRefreshState.Loading)
                    _loadingSince[i] ??= nowUtc;
                else
                    _loadingSince[i] = null;
            }
        }

        /// <summary>Names whose current loading survived past the threshold.
        /// Empty when nothing is stalled.</summary>
        public string StalledSources(DateTimeOffset nowUtc, TimeSpan threshold)
        {
            // The time elapsed must be strictly greater than threshold. Example: loading since
            // 10:00:00, now 10:00:30, threshold 30s is not stalled.
            return string.Join(", ",
                Names.Where((_, i) =>
                    _loadingSince[i] is { } since && nowUtc - since > threshold));
        }
    }
}
