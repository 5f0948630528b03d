using Avalonia.Threading;
using System.Net.Http;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// MainWindow members the group-3 pieces (MainWindow.24 to .32, .3) call and nothing declared.
/// </summary>
public partial class MainWindow
{
    // ----- Contact security -----

    /// <summary>
    /// Which contact-security error codes belong to this account's own device key rather than to a
    /// contact's key: those start the own-device approval flow instead of a contact review.
    /// </summary>
    private static class OwnDeviceKeyClassification
    {
        internal static bool IsOwnDeviceKeySurface(string? errorCode) =>
            errorCode is "needs_approval" or "manual_e2e_account_key_approval_required"
            || (errorCode is not null && OwnAccountKeyRecoveryFailure(errorCode).Item3);
    }

    /// <summary>The block confirmation for a contact card, where no offered item is named.</summary>
    private Task<bool> ConfirmContactBlockAsync(string displayName) =>
        ConfirmContactBlockAsync(string.Empty, displayName);

    /// <summary>
    /// Blocking a sender from one of their offers: the block goes first, and the offer is declined
    /// only once the block stands, so a failed block never leaves a declined offer behind it.
    /// </summary>
    private static class BlockOfferCoordinator
    {
        internal static async Task<(NameChangeResult BlockResult, ManualTransferReceiver.Outcome? DeclineResult)> ExecuteAsync(
            Func<Task<NameChangeResult>> block,
            Func<Task<ManualTransferReceiver.Outcome>>? decline)
        {
            var blocked = await block().ConfigureAwait(true);
            if (!blocked.IsSuccess || decline is null)
            {
                return (blocked, null);
            }
            return (blocked, await decline().ConfigureAwait(true));
        }
    }

    // ----- Contact offers: relay session -----

    private readonly TransferTransportGateway _transportGateway = new();

    /// <summary>The relay session the contact offer polls ride on.</summary>
    private TransferTransportGateway TransportGateway => _transportGateway;

    /// <summary>
    /// Identifies the relay session in use: <see cref="Client"/> is replaced and
    /// <see cref="StateVersion"/> moves on each reset, so a poll that captured an older pair knows
    /// it ran on a session that has since been replaced.
    /// </summary>
    private sealed class TransferTransportGateway
    {
        private object _client = new();
        private long _stateVersion;

        public object Client => Volatile.Read(ref _client);

        public long StateVersion => Interlocked.Read(ref _stateVersion);

        public void Reset()
        {
            Volatile.Write(ref _client, new object());
            Interlocked.Increment(ref _stateVersion);
        }
    }

    /// <summary>
    /// A poll that kept failing on a session other than the current one: start a fresh relay
    /// session and poll the offers again on it.
    /// </summary>
    private async Task ResetAndRetryCurrentSessionAsync(TransferOperationContext pollContext)
    {
        if (!IsCurrentTransferContext(pollContext))
            return;
        TransportGateway.Reset();
        DiagLog.Warn("CONTACT-TRANSFERS", "offer poll session mismatch; relay session reset, polling again");
        await RerunPollContactOffersObservedAsync().ConfigureAwait(true);
    }

    private ManualTransferHttpClientFactory? _httpClientFactory;

    /// <summary>Builds the plain bearer clients the offer actions send through.</summary>
    private ManualTransferHttpClientFactory HttpClientFactory => _httpClientFactory ??= new(this);

    private sealed class ManualTransferHttpClientFactory(MainWindow owner)
    {
        /// <summary>A relay client carrying <paramref name="token"/> and this device's id.</summary>
        public HttpClient CreateManualTransferBearerClient(string token)
        {
            var client = owner._auth.BuildBearerClient(token, RelayRequestTimeout);
            client.DefaultRequestHeaders.Add("X-Device-Id", owner._deviceId);
            return client;
        }
    }

    // ----- Join preview -----

    /// <summary>The preview the join card shows, kept so a language change can re-render it.</summary>
    private (InvitePreviewResponse Preview, ResolveInviteResponse Resolved)? _joinPreviewShown;

    /// <summary>Culture change: the visible join preview is rendered again in the new language.</summary>
    private void RelocalizeJoinPreview()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RelocalizeJoinPreview);
            return;
        }
        if (!JoinPreviewCard.IsVisible || _joinPreviewShown is not { } shown)
            return;
        var view = JoinPreviewPresentation.For(shown.Preview, shown.Resolved);
        JoinPreviewFolderText.Text = view.Folder;
        JoinPreviewFromText.Text = view.From;
        JoinPreviewRoleText.Text = view.Role;
    }

    // ----- Sign-in -----

    /// <summary>
    /// True once a sign-in finish of the running batch has committed its account: a finish that
    /// wakes after that has been overtaken, and the committed finish itself may go on.
    /// </summary>
    private bool IsCurrentSignIn() => _signInCommittedUserId is not null;

    // ----- Contact clipboard offer actions -----

    /// <summary>
    /// Accepts an incoming clipboard offer: the coordinator checks the sender's key, opens the
    /// offer and writes it to this device's clipboard, verifying what landed there.
    /// </summary>
    private async Task AcceptContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var (context, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        var coordinator = await CreateContactClipboardCoordinatorAsync(lifecycle.Token);
        if (!isCurrent()) return;
        if (coordinator is null)
        {
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.Error("coordinator_unavailable", true),
                true, isCurrent, "local:coordinator-unavailable");
            return;
        }
        var clipboard = ContactClipboardResolverOverride is { } resolveClipboard
            ? resolveClipboard() : TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.Error("clipboard_unavailable", true),
                true, isCurrent, "local:clipboard-unavailable");
            return;
        }
        var outcome = await coordinator.AcceptAndCopyWithFormatAsync(
            offer,
            (bundle, token) => ClipboardSyncService.ApplyContactBundleAndVerifyWithFallbackAsync(
                clipboard, bundle, isCurrent, token, () => IsActive),
            lifecycle.Token);
        if (!isCurrent()) return;
        if (!outcome.Succeeded)
        {
            var retryable = outcome.Status is ContactClipboardOperationStatus.RetryableFailure
                or ContactClipboardOperationStatus.ApplyUnknown;
            var code = outcome.ErrorCode ?? outcome.Status.ToString();
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.AcceptError(code, retryable),
                retryable, isCurrent, code);
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "accepted offer=" + offerId);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>Declines an incoming clipboard offer; an offer that already ended says how it ended instead.</summary>
    private async Task DeclineContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var (_, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        if (EndedContactClipboardDeclineText(offerId) is { } ended)
        {
            ReportEndedContactClipboardOffer(offerId, ended.Text, ended.State, isCurrent);
            return;
        }
        var coordinator = await CreateContactClipboardCoordinatorAsync(lifecycle.Token);
        if (!isCurrent()) return;
        if (coordinator is null)
        {
            ReportContactClipboardActionFailure(offerId, ContactClipboardUiText.Error("coordinator_unavailable", true),
                true, isCurrent, "local:coordinator-unavailable");
            return;
        }
        var declined = await coordinator.DeclineAsync(offer, lifecycle.Token);
        if (!isCurrent()) return;
        if (!declined.Succeeded)
        {
            var error = declined.Error;
            ReportContactClipboardActionFailure(offerId,
                ContactClipboardUiText.DeclineError(error?.Code ?? "unknown", error?.Retryable ?? true,
                    _contactClipboardLifecycles.GetValueOrDefault(offerId)?.Status),
                true, isCurrent, error?.Code);
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "declined offer=" + offerId);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>
    /// Blocks the sender of an incoming clipboard offer after the user confirms; once the block
    /// stands the offer itself is declined.
    /// </summary>
    private async Task BlockContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var (_, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        var senderUserId = ContactUserIdForParticipant(offer.ParsedSenderId);
        var senderName = LookupContactClipboardDisplayName(offer.ParsedSenderId, senderUserId)
            ?? Loc.T("Transfers_Offers_UnknownSender");
        if (!await ConfirmContactBlockAsync(senderName).ConfigureAwait(true) || !isCurrent()) return;
        var serverUrl = ResolveContactApiServerUrl();
        var blocked = await _auth.BlockContactAsync(serverUrl, senderUserId, lifecycle.Token).ConfigureAwait(true);
        if (!isCurrent()) return;
        if (!blocked.IsSuccess)
        {
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"),
                blocked.Outcome == NameChangeOutcome.HttpFailure && blocked.StatusCode is >= 400 and < 500
                    ? Loc.T("Contacts_Book_BlockRefused")
                    : Loc.T("Contacts_Book_BlockFailed"));
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "blocked sender of offer=" + offerId);
        ShowToast(Loc.T("Transfers_Type_Clipboard"), Loc.TF("Contacts_Book_BlockedToast", senderName));
        await DeclineContactClipboardOfferAsync(offerId);
    }

    /// <summary>Recalls a clipboard offer this account sent, named by its transfer row id.</summary>
    private async Task RecallContactClipboardOfferAsync(string rowId)
    {
        if (!ContactClipboardRowId.TryParseOfferId(rowId, out var offerId)
            || !_contactClipboardSentOffers.TryGetValue(offerId, out var offer)) return;
        var (_, lifecycle, isCurrent) = BeginContactClipboardOfferAction();
        var coordinator = await CreateContactClipboardCoordinatorAsync(lifecycle.Token);
        if (!isCurrent()) return;
        if (coordinator is null)
        {
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"), ContactClipboardUiText.Error("coordinator_unavailable", true));
            return;
        }
        var recalled = await coordinator.RecallAsync(offer, lifecycle.Token);
        if (!isCurrent()) return;
        if (!recalled.Succeeded)
        {
            var error = recalled.Error;
            DiagLog.Warn("CONTACT-CLIPBOARD", $"recall failed offer={offerId} code={error?.Code ?? "(none)"}");
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"),
                ContactClipboardUiText.RecallError(error?.Code ?? "unknown", error?.Retryable ?? true));
            return;
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", "recalled offer=" + offerId);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>
    /// The context, contact-clipboard lifecycle and currency check one offer action runs under:
    /// an account switch, teardown or new lifecycle during the action stops it before it writes.
    /// </summary>
    private (TransferOperationContext Context, CancellationTokenSource Lifecycle, Func<bool> IsCurrent)
        BeginContactClipboardOfferAction()
    {
        var context = CaptureTransferContext();
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        return (context, lifecycle,
            () => IsCurrentContactClipboardLifecycle(lifecycle, generation) && IsCurrentTransferContext(context));
    }

    /// <summary>The contact whose clipboard participant is <paramref name="participant"/>; its id text when none is known.</summary>
    private string ContactUserIdForParticipant(Guid participant)
    {
        foreach (var contact in _contactStore.Current.Contacts)
        {
            if (TryResolveParticipantId(contact.ContactUserId, out var candidate) && candidate == participant)
                return contact.ContactUserId;
        }
        return participant.ToString("D");
    }
}
