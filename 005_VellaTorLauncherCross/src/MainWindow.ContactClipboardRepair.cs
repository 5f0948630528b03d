// Held out of the build: an older repair-verification apply written against an older ContactClipboardCoordinator (ReadBundleAsync, ApplyAsync, ClearApplyUnknownAsync, ConfirmApplyAsync, ObserveOfferStateAsync, ContactClipboardBundleReadMode, AppliedPendingAck/Deferred outcomes exist nowhere); nothing calls it.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QRCoder;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        /// <summary>
        /// Reads the bundle again in repair-verification mode and applies it, then records the
        /// outcome before acknowledging, so a cancelled run can repeat the repair without a second
        /// server transition.
        /// </summary>
        private async Task<ContactClipboardApplyOutcome> VerifyAndRepairContactClipboardApplyAsync(
            ContactClipboardOfferDto offer,
            ContactClipboardCoordinator coordinator,
            CancellationToken token)
        {
            var encrypted = await coordinator.ReadBundleAsync(
                offer,
                progress: null,
                token,
                ContactClipboardBundleReadMode.RepairVerification);
            var outcome = await coordinator.ApplyAsync(encrypted, token);
            if (outcome == ContactClipboardApplyOutcome.AppliedPendingAck &&
                !await coordinator.ClearApplyUnknownAsync(offer, encrypted, token))
                // Keep copying shut if a successful repair cannot also persist
                // the bounded mark needed to detect an incomplete cleanup.
                return ContactClipboardApplyOutcome.Deferred;
            // Recovery terminal proof is client-owned and idempotent. Aborting
            // after pasteboard verification but before this proof can repeat
            // the separately bounded payload repair after cancellation/reconnect.
            await coordinator.ConfirmApplyAsync(offer, outcome, token);
            // The server state is observed after confirming, and the cached offer is replaced so
            // later refreshes use that state.
            var observed = await coordinator.ObserveOfferStateAsync(offer, token);
            if (observed != null)
            {
                _contactClipboardOffers[offer.OfferId] = observed;
                offer = observed;
            }
            if (outcome == ContactClipboardApplyOutcome.AppliedPendingAck &&
                            offer.State is "claimed" or "apply_unknown")
            {
                // Verification repaired this device's payload, but the server
                // transition is deliberately never retried as exactly-once.
                return offer.State == "claimed"
                    ? ContactClipboardApplyOutcome.Processed
                    : ContactClipboardApplyOutcome.Unknown;
            }

            // Only AppliedPendingAck goes on to an acknowledgement; every other outcome is
            // returned as it stands.
            if (outcome != ContactClipboardApplyOutcome.AppliedPendingAck)
                return outcome;

            var acknowledged = await coordinator.AcknowledgeAsync(offer, token);
            return acknowledged.Outcome;
        }
    }
}
