/*
 * Nested helpers for MainWindow: one shared, stateless set of small callbacks, plus holder classes
 * that carry values for a single asynchronous operation. The callbacks are mostly one-argument
 * predicates and projections over folders, devices, transfers, share links and clipboard records.
 * Others post work to the Avalonia UI thread, write diagnostic log lines, or pass the launcher
 * data root to the macOS own-key retirement routines. Each holder class stores its inputs in
 * public fields and exposes a method that reads MainWindow's private state, such as the account
 * generation, the pending-join polling owner, the settings service and the live folder list. The
 * caller must set those fields before calling the method, because the methods read them without
 * null checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds no instance state: every member works only from its arguments or from static services,
    /// so the single Instance below can be shared freely.
    /// </summary>
    private sealed class Callbacks
    {
        public static readonly Callbacks Instance = new Callbacks();
        /// <summary>
        /// A control counts as a blocking overlay only when all three hold: ZIndex of at least 20,
        /// visible, and hit-testable. For example, ZIndex 25 and visible but with IsHitTestVisible
        /// false gives false, and ZIndex 19 gives false whatever the other flags are.
        /// </summary>
        internal bool IsBlockingOverlay(Control c)
        {
            if (c.ZIndex >= 20 && c.IsVisible)
            {
                return c.IsHitTestVisible;
            }
            return false;
        }

        /// <summary>
        /// Suggests a backup only when user data is included, no folder staging batches are
        /// pending, and the folder paths contain user-data paths. The staging flag is also
        /// returned, so the caller can tell a pending-staging case apart from the other reasons.
        /// Example: IncludeUserData true with one staging batch gives (false, true).
        /// </summary>
        internal BackupNudgeProbeResult ProbeBackupNudge(BackupNudgeProbeRequest request)
        {
            bool hasStagingBatches = PendingFolderStagingStore.All().Count > 0;
            bool shouldNudge = request.IncludeUserData && !hasStagingBatches && MainWindow.HasUserDataPaths(request.FolderPaths);
            return new BackupNudgeProbeResult(shouldNudge, hasStagingBatches);
        }

        /// <summary>
        /// Queues the callback at the dispatcher's default priority and returns at once, so it
        /// works the same from any thread. PostActionToUiThread below does exactly the same.
        /// </summary>
        internal void PostToUiThread(Action callback)
        {
            Dispatcher.UIThread.Post(callback);
        }

        internal void LogReceivedFolderSaveFailure(Exception ex)
        {
            DiagLog.Fail("SETTINGS", "received-folder-picker-save", "write failed", ex);
        }

        internal void PostActionToUiThread(Action action)
        {
            Dispatcher.UIThread.Post(action);
        }

        /// <summary>
        /// Only the exception's type name goes into the log, not its message.
        /// </summary>
        internal void LogFolderSessionRecoveryDeferred(Exception exception)
        {
            DiagLog.Warn("AUTH", "folder session recovery deferred (" + exception.GetType().Name + ")");
        }

        /// <summary>
        /// Passes null for the fourth argument and no cancellation token, so only the given timeout
        /// bounds requests made with the returned client.
        /// </summary>
        internal HttpClient CreateBoundClient(ManualTransferE2eClient service, string token, TimeSpan timeout)
        {
            return ManualTransferAccountSessionRecovery.CreateBoundClient(service, token, timeout, null, default(CancellationToken));
        }

        /// <summary>
        /// Forwards every field of the completion record, in order, to the local share-link store
        /// and returns that store's result unchanged.
        /// </summary>
        internal bool RecordShareLinkLocally(ShareLinkLocalRecovery completion)
        {
            return ShareLinkLocalStore.Record(completion.LinkId, completion.Url, completion.SourcePath, completion.OriginalFileName, completion.PlainSizeBytes, completion.AccountScope, completion.ServerUrl, completion.OperationId, completion.NoteText);
        }

        /// <summary>
        /// Background priority runs the callback after work queued at higher priorities, such as
        /// input and rendering, so it does not delay UI responsiveness.
        /// </summary>
        internal void PostInBackground(Action callback)
        {
            Dispatcher.UIThread.Post(callback, DispatcherPriority.Background);
        }

        internal HttpClient CreateRecoveryBoundClient(ManualTransferE2eClient service, string token, TimeSpan timeout)
        {
            return ManualTransferAccountSessionRecovery.CreateBoundClient(service, token, timeout, null, default(CancellationToken));
        }

        /// <summary>
        /// Completes as canceled rather than after the full wait if the token is cancelled first.
        /// </summary>
        internal Task DelayAsync(TimeSpan wait, CancellationToken ct)
        {
            return Task.Delay(wait, ct);
        }

        /// <summary>
        /// Returns null on platforms where Mac key-access recovery is unsupported, so callers must
        /// handle a null list. Otherwise the work runs against the launcher's data root for this
        /// device.
        /// </summary>
        internal IReadOnlyList<string> RetireOwedPartitions(IReadOnlyCollection<string> owed, string deviceId, Func<string, bool> stillOwed, Func<string, IReadOnlyCollection<string>?> listed)
        {
            if (!MacKeyAccessRecoveryProcess.IsSupported)
            {
                return null;
            }

            return MacOwnKeyRetirement.RetireOwedPartitions(LauncherRuntimeOptions.GetVellaTorPath(), deviceId, owed, stillOwed, listed);
        }

        /// <summary>
        /// Where Mac key-access recovery is unsupported, every owed enrollment is reported as
        /// Retired with no binding. Otherwise ClassifyOwed decides, and its second out value is
        /// discarded.
        /// </summary>
        internal (MacOwnKeyRetirement.OwedEnrollment Path, MacOwnKeyBinding? Binding) ClassifyOwedEnrollment(string fingerprint, string deviceId, IReadOnlyCollection<string> listed)
        {
            if (!MacKeyAccessRecoveryProcess.IsSupported)
            {
                return (MacOwnKeyRetirement.OwedEnrollment.Retired, null);
            }

            MacOwnKeyBinding binding;
            return (MacOwnKeyRetirement.ClassifyOwed(LauncherRuntimeOptions.GetVellaTorPath(), deviceId, fingerprint, listed, out binding, out var _), binding);
        }

        /// <summary>
        /// Resolves the data root for each call and returns the retirement routine's result as is.
        /// </summary>
        internal bool ScrubReturningPartition(MacOwnKeyBinding binding, string deviceId, IReadOnlyCollection<string> listed)
        {
            return MacOwnKeyRetirement.ScrubReturningPartition(LauncherRuntimeOptions.GetVellaTorPath(), deviceId, binding, listed);
        }

        /// <summary>
        /// Returns null when Mac key-access recovery is unsupported, the same as
        /// RetireOwedPartitions.
        /// </summary>
        internal IReadOnlyList<MacOwnKeyRetirement.OwedPartition> GetOwedPartitions(string accountId, string deviceId)
        {
            if (!MacKeyAccessRecoveryProcess.IsSupported)
            {
                return null;
            }

            return MacOwnKeyRetirement.OwedPartitions(LauncherRuntimeOptions.GetVellaTorPath(), deviceId, accountId);
        }

        /// <summary>
        /// Isolates reading the clock, so the current time comes from one place.
        /// </summary>
        internal DateTimeOffset GetUtcNow()
        {
            return DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Isolated QA storage counts only while QA control is active. The storage flag alone is
        /// not enough.
        /// </summary>
        internal bool IsIsolatedQaStorageActive()
        {
            if (App.QaControlIsActive)
            {
                return LauncherRuntimeOptions.HasIsolatedQaStorage;
            }
            return false;
        }

        internal bool IsMacOS()
        {
            return OperatingSystem.IsMacOS();
        }

        /// <summary>
        /// Builds a new SecureTokenStore on every call and observes it, so the result reflects the
        /// store's state at that moment.
        /// </summary>
        internal (SecureTokenBackendState BackendState, SecureStoreState State, bool Available) ObserveAccountIdentity()
        {
            return MainWindow.ObserveFreshAccountIdentity(SecureTokenStore.Create());
        }

        /// <summary>
        /// Whitespace-only paths count as missing, like null or empty ones.
        /// </summary>
        internal bool HasLocalPath(FolderEntry folder)
        {
            return !string.IsNullOrWhiteSpace(folder.LocalPath);
        }

        internal string GetLocalPath(FolderEntry folder)
        {
            return folder.LocalPath;
        }

        /// <summary>
        /// First() throws on an empty sequence. Groups produced by GroupBy always hold at least one
        /// element.
        /// </summary>
        internal FolderEntry FirstOfGroup(IGrouping<string, FolderEntry> group)
        {
            return group.First();
        }

        internal bool IsReceived(FolderEntry folder)
        {
            return folder.Received;
        }

        internal bool IsNotReceived(FolderEntry folder)
        {
            return !folder.Received;
        }

        /// <summary>
        /// Carries only the path, the display name and the paused flag into the start-fresh record.
        /// </summary>
        internal StartFreshFolder ToStartFreshFolder(FolderEntry folder)
        {
            return new StartFreshFolder(folder.LocalPath, folder.DisplayName, folder.Paused);
        }

        internal bool CannotFullFolderSync(FolderSubDevice device)
        {
            return !device.SupportsFullFolderSync;
        }

        /// <summary>
        /// Tests only the path. Unlike IsSyncableFolder, a folder ID is not required.
        /// </summary>
        internal bool IsInternalFolder(FolderEntry f)
        {
            return MainWindow.IsInternalVellatorPath(f.LocalPath);
        }

        /// <summary>
        /// The store state is written through string interpolation, so it appears as its text form.
        /// </summary>
        internal void LogFolderKeyHandoffStoreDeferred(SecureStoreState state)
        {
            DiagLog.Step("E2E", $"startup folder-key handoff deferred: protected store {state}");
        }

        internal void LogFolderKeyHandoffFailureDeferred(Exception exception)
        {
            DiagLog.Warn("E2E", "startup folder-key handoff deferred: " + exception.GetType().Name);
        }

        /// <summary>
        /// A folder is syncable only with a non-blank FolderId, a non-blank LocalPath, and a path
        /// outside the launcher's own internal tree. A folder that has a path but a blank ID is
        /// rejected before the path is examined.
        /// </summary>
        internal bool IsSyncableFolder(FolderEntry folder)
        {
            if (!string.IsNullOrWhiteSpace(folder.FolderId) && !string.IsNullOrWhiteSpace(folder.LocalPath))
            {
                return !MainWindow.IsInternalVellatorPath(folder.LocalPath);
            }

            return false;
        }

        internal bool IsDeviceEnabled(FolderSubDevice d)
        {
            return d.Enabled;
        }

        internal bool DeviceCannotFullFolderSync(FolderSubDevice d)
        {
            return !d.SupportsFullFolderSync;
        }

        /// <summary>
        /// Drops the timestamp from the pair. The two methods that follow do the same.
        /// </summary>
        internal TransferViewModel SelectTransferRow((DateTimeOffset CreatedAtUtc, TransferViewModel Row) row)
        {
            return row.Row;
        }

        internal TransferViewModel SelectTransferRowForPage((DateTimeOffset CreatedAtUtc, TransferViewModel Row) row)
        {
            return row.Row;
        }

        internal TransferViewModel SelectTransferRowForList((DateTimeOffset CreatedAtUtc, TransferViewModel Row) row)
        {
            return row.Row;
        }

        /// <summary>
        /// True only when an owner copy exists and its file name is non-null and non-empty. A name
        /// made only of spaces still counts as present.
        /// </summary>
        internal bool HasOwnerFileName(ShareLinkSummary l)
        {
            string originalFileName = l.OwnerCopy?.OriginalFileName;
            if (originalFileName != null)
            {
                return originalFileName.Length > 0;
            }
            return false;
        }

        /// <summary>
        /// A link is inactive when it is revoked, whatever its expiry, or when it is unrevoked but
        /// expired.
        /// </summary>
        internal bool IsInactiveLink(ShareLinkSummaryViewModel item)
        {
            if (!item.IsRevoked)
            {
                return item.IsExpired;
            }
            return true;
        }

        /// <summary>
        /// Maps the known event codes to localized labels. Any other code is shown as its raw text,
        /// so a new server-side type still displays. The time is formatted through the shared local
        /// date-time helper.
        /// </summary>
        internal ShareLinkEventViewModel ToShareLinkEventViewModel(ShareLinkEvent ev)
        {
            string typeText;
            switch (ev.Type)
            {
                case "created":
                    typeText = Loc.T("Main_EventCreated");
                    break;
                case "delivered":
                    typeText = Loc.T("Main_EventDelivered");
                    break;
                case "viewed":
                    typeText = Loc.T("Main_EventViewed");
                    break;
                case "downloaded":
                    typeText = Loc.T("Main_EventDownloaded");
                    break;
                case "expired":
                    typeText = Loc.T("Main_EventExpired");
                    break;
                default:
                    typeText = ev.Type;
                    break;
            }
            ShareLinkEventViewModel shareLinkEventViewModel = new ShareLinkEventViewModel { TypeText = typeText };
            shareLinkEventViewModel.RecipientEmail = ev.RecipientEmail;
            shareLinkEventViewModel.TimeText = LauncherHelpers.FormatLocalDateTime(ev.AtUtc);
            return shareLinkEventViewModel;
        }

        internal string FolderLocalPath(FolderEntry f)
        {
            return f.LocalPath;
        }

        /// <summary>
        /// Requires a non-blank path outside the internal tree and no access-removal reason. A
        /// folder whose access was removed for any reason is therefore excluded.
        /// </summary>
        internal bool IsActiveUserFolder(FolderEntry folder)
        {
            if (!string.IsNullOrWhiteSpace(folder.LocalPath) && !MainWindow.IsInternalVellatorPath(folder.LocalPath))
            {
                return folder.AccessRemovalReason == FolderAccessRemovalReason.None;
            }
            return false;
        }

        internal string LocalPathOf(FolderEntry folder)
        {
            return folder.LocalPath;
        }

        internal string LocalPathForRemoval(FolderEntry folder)
        {
            return folder.LocalPath;
        }

        /// <summary>
        /// Falls back to the contact user ID when the display name is blank, writes the role as its
        /// enum name, and always passes 1 as the last argument.
        /// </summary>
        internal FolderDeletionPerson ToDeletionPerson(FolderPersonAccess person)
        {
            return new FolderDeletionPerson(person.ContactUserId, string.IsNullOrWhiteSpace(person.DisplayName) ? person.ContactUserId : person.DisplayName, person.Role.ToString(), 1);
        }

        internal bool IsSourceDevice(FolderDeviceSubViewModel device)
        {
            return device.IsSource;
        }

        /// <summary>
        /// True only for this device when it is disabled. Disabled other devices give false.
        /// </summary>
        internal bool IsThisDeviceDisabled(FolderDeviceSubViewModel device)
        {
            if (device.IsThisDevice)
            {
                return !device.Enabled;
            }
            return false;
        }

        internal bool IsOk(ChangeResult<FolderScopeChange, SubscriptionOutcome> result)
        {
            return result.Outcome == SubscriptionOutcome.Ok;
        }

        internal bool IsUnsupportedDevice(ChangeResult<FolderScopeChange, SubscriptionOutcome> result)
        {
            return result.Outcome == SubscriptionOutcome.DeviceCannotFullFolderSync;
        }

        /// <summary>
        /// The exact complement of IsOk. Every non-Ok outcome, including
        /// DeviceCannotFullFolderSync, counts here.
        /// </summary>
        internal bool IsNotOk(ChangeResult<FolderScopeChange, SubscriptionOutcome> result)
        {
            return result.Outcome != SubscriptionOutcome.Ok;
        }

        /// <summary>
        /// "seen" reuses the same Viewed label as share-link events, and unknown codes pass through
        /// raw. The device text falls back to the device ID only when the name is null, so an empty
        /// name is shown as empty.
        /// </summary>
        internal FolderFileEventViewModel ToFolderFileEventViewModel(FolderFileEvent ev)
        {
            string typeText;
            switch (ev.Type)
            {
                case "opened":
                    typeText = Loc.T("Main_EventOpened");
                    break;
                case "seen":
                    typeText = Loc.T("Main_EventViewed");
                    break;
                case "downloaded":
                    typeText = Loc.T("Main_EventDownloaded");
                    break;
                default:
                    typeText = ev.Type;
                    break;
            }
            FolderFileEventViewModel folderFileEventViewModel = new FolderFileEventViewModel();
            folderFileEventViewModel.TypeText = typeText;
            folderFileEventViewModel.DeviceText = ev.DeviceName ?? ev.DeviceId;
            folderFileEventViewModel.RelativePath = ev.RelativePath;
            folderFileEventViewModel.TimeText = LauncherHelpers.FormatLocalDateTime(ev.AtUtc);
            return folderFileEventViewModel;
        }

        internal string SelectId(string id)
        {
            return id;
        }

        internal string SelectOtherId(string id)
        {
            return id;
        }

        /// <summary>
        /// Runs the purge against the launcher's data root and returns its report without
        /// inspecting it.
        /// </summary>
        internal AccountKeyMaterialTeardownReport PurgeAccountKeyMaterial()
        {
            return AccountKeyMaterialTeardown.Purge(LauncherRuntimeOptions.GetVellaTorPath());
        }

        /// <summary>
        /// Only disabled actions that also carry a non-blank reason qualify. An enabled action is
        /// excluded even if it has a reason.
        /// </summary>
        internal bool IsUnavailableWithReason(FolderStatusAction action)
        {
            if (!action.IsEnabled)
            {
                return !string.IsNullOrWhiteSpace(action.UnavailableReason);
            }
            return false;
        }

        internal string GetUnavailableReason(FolderStatusAction action)
        {
            return action.UnavailableReason;
        }

        internal SyncAttentionTarget SelectAttentionTarget((SyncAttentionTarget Target, SyncCause Cause) candidate)
        {
            return candidate.Target;
        }

        internal string AttentionDisplayName(SyncAttentionTarget candidate)
        {
            return candidate.DisplayName;
        }

        internal string AttentionFolderId(SyncAttentionTarget candidate)
        {
            return candidate.FolderId;
        }

        /// <summary>
        /// Joins the name and the reason with a colon and a space, for example a folder named Docs
        /// with reason offline gives "Docs: offline".
        /// </summary>
        internal string DescribeAttention(SyncAttentionTarget candidate)
        {
            return candidate.DisplayName + ": " + candidate.Reason;
        }

        /// <summary>
        /// Returns the same value as AttentionFolderId.
        /// </summary>
        internal string AttentionFolderKey(SyncAttentionTarget candidate)
        {
            return candidate.FolderId;
        }

        /// <summary>
        /// Keeps source path, logical name, length and hash, which together identify the file being
        /// sent.
        /// </summary>
        internal SendFileIdentity ToSendFileIdentity(BatchSendItem item)
        {
            return new SendFileIdentity(item.SourcePath, item.LogicalFileName, item.LogicalLength, item.LogicalHash);
        }

        /// <summary>
        /// Uses a pattern test, so an overloaded equality operator on the slot type cannot affect
        /// the result.
        /// </summary>
        internal bool HasLogicalSlot(ReceivedContactBatchSlot value)
        {
            return value.Logical is not null;
        }

        internal Control LayerHost(EscapeLayer layer)
        {
            return layer.Host;
        }

        internal bool IsArchivedOnce(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryRecord row)
        {
            return row.ArchivedOnce;
        }

        internal Guid OfferSenderId(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardOfferDto offer)
        {
            return offer.ParsedSenderId;
        }

        internal Guid PairKey(KeyValuePair<Guid, string> pair)
        {
            return pair.Key;
        }

        internal Guid OfferSenderKey(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardOfferDto offer)
        {
            return offer.ParsedSenderId;
        }

        internal Guid HistoryOfferId(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryRecord row)
        {
            return row.OfferId;
        }

        internal Guid HistoryOfferKey(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryRecord row)
        {
            return row.OfferId;
        }

        internal bool IsHistoryArchived(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryRecord row)
        {
            return row.ArchivedOnce;
        }

        internal Guid HistoryRowOfferId(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryRecord row)
        {
            return row.OfferId;
        }

        internal string SelectTransferId(string id)
        {
            return id;
        }

        internal string TransferPairKey(KeyValuePair<string, TransferViewModel> pair)
        {
            return pair.Key;
        }

        /// <summary>
        /// ExpiresText is always empty here. CreatedText is empty when the creation time is the
        /// default value. Otherwise it is that time converted to local time in the current
        /// culture's general short date and time pattern.
        /// </summary>
        internal VellaTor.Launcher.Cross.ViewModels.ContactOfferViewModel ToContactOfferViewModel(TransferViewModel row)
        {
            VellaTor.Launcher.Cross.ViewModels.ContactOfferViewModel contactOfferViewModel = new VellaTor.Launcher.Cross.ViewModels.ContactOfferViewModel{ Id = row.Id, FileName = row.Title, SenderDisplayName = row.DeviceName, SizeText = row.SizeText, ExpiresText = string.Empty, NoteText = row.NoteText, StatusText = row.ActivityStatusText };
            contactOfferViewModel.CreatedText = ((row.CreatedAtUtc == default(DateTimeOffset)) ? string.Empty : row.CreatedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
            return contactOfferViewModel;
        }

        /// <summary>
        /// Only the offer's parsed recipient is used. The rest of the tuple is ignored.
        /// </summary>
        internal Guid ItemRecipientId((VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardOfferDto Offer, VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecycleProjection Projection, bool HttpCompleted, bool FetchProvedReceived, bool LocalImportCurrent, VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryRecord LocalHistory, string DeviceName) item)
        {
            return item.Offer.ParsedRecipientId;
        }

        internal Guid SelectParticipant(Guid participant)
        {
            return participant;
        }

        /// <summary>
        /// Returns the load result's availability flag as is.
        /// </summary>
        internal bool IsCacheAvailable(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardHistoryLoad cache)
        {
            return cache.Available;
        }

        internal Guid OfferRecipientId(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardOfferDto offer)
        {
            return offer.ParsedRecipientId;
        }

        internal string OperationFolderId(MembershipChangeOperation op)
        {
            return op.FolderId;
        }

        internal bool IsSatisfied(MembershipMutationResult r)
        {
            return r.IsSatisfied;
        }

        internal bool IsUnsatisfied(MembershipMutationResult r)
        {
            return !r.IsSatisfied;
        }

        internal string DeviceIdOf(FolderSubDevice d)
        {
            return d.DeviceId;
        }

        internal string DeviceNameOf(FolderSubDevice d)
        {
            return d.DeviceName;
        }

        internal bool HasSender((string Sender, bool Verified) r)
        {
            return !string.IsNullOrWhiteSpace(r.Sender);
        }

        internal bool IsMutationSatisfied(MembershipMutationResult r)
        {
            return r.IsSatisfied;
        }

        internal bool IsMutationUnsatisfied(MembershipMutationResult r)
        {
            return !r.IsSatisfied;
        }

        /// <summary>
        /// Folders parked because their root is missing are excluded without touching the disk. For
        /// the rest, Directory.Exists is also false when the path names a file or cannot be
        /// accessed.
        /// </summary>
        internal bool IsPresentFolder(FolderEntry folder)
        {
            if (!folder.RootMissingParked)
            {
                return Directory.Exists(folder.LocalPath);
            }
            return false;
        }

        internal string PresentFolderPath(FolderEntry folder)
        {
            return folder.LocalPath;
        }

        /// <summary>
        /// Creates a new FolderKeyStore on every call and gets or creates the device key pair from
        /// it.
        /// </summary>
        internal DeviceKeyPair GetOrCreateDeviceKeyPair()
        {
            return FolderKeyStore.Create().GetOrCreateDeviceKeyPair();
        }

        /// <summary>
        /// Logs the numeric status, so NotFound for a given stage appears as
        /// "local-account-key-&lt;stage&gt; HTTP 404".
        /// </summary>
        internal void LogLocalAccountKeyStatus(string stage, HttpStatusCode status)
        {
            DiagLog.Step("MANUAL-E2E", $"local-account-key-{stage} HTTP {(int)status}");
        }

        internal RenamePreservedCopyEntry SelectPreservedEntry((RenamePreservedCopyEntry Entry, bool ShowElsewhere, bool ShowOwnerPeer) item)
        {
            return item.Entry;
        }

        /// <summary>
        /// Only the owner-peer flag affects the text. ShowElsewhere is not passed on.
        /// </summary>
        internal string DescribePreservedEntry((RenamePreservedCopyEntry Entry, bool ShowElsewhere, bool ShowOwnerPeer) item)
        {
            return RenamePreservedNotices.Describe(item.Entry, item.ShowOwnerPeer);
        }
    }

    /// <summary>
    /// Both fields must be set before CopyAsync runs. It copies the snapshot's SSH command through
    /// the window and returns whether that copy succeeded.
    /// </summary>
    private sealed class RemoteCommandCopy
    {
        public MainWindow mainWindow;

        public RemoteTunnelSnapshot snapshot;

        internal Task<bool> CopyAsync()
        {
            return mainWindow.TryCopyRemoteAccessCommandAsync(snapshot.SshCommand);
        }
    }

    /// <summary>
    /// Saves the settings record only if the operation that started it still applies. It returns
    /// false without writing when any staleness check fails.
    /// </summary>
    private sealed class ReceivedFolderSave
    {
        public Func<bool>? bindingCurrent;

        public TransferOperationContext? expectedContext;

        public MainWindow mainWindow;

        public LauncherSettings @record;

        public FolderEntry folderOverride;

        public string expectedPreviousBindingPath;

        internal async Task<bool> SaveAsync()
        {
            // When no binding check was supplied, the save goes ahead. It stops only when the
            // check exists and reports false.
            if (bindingCurrent?.Invoke() == false)
            {
                return false;
            }

            // A context captured under an earlier account generation aborts the save, so a
            // sign-out or account switch in the meantime discards it.
            if (expectedContext.HasValue && !mainWindow._accountGeneration.IsCurrent(expectedContext.Value.AccountGeneration))
            {
                return false;
            }

            LauncherSettings raw = mainWindow._settingsService.Raw;
            // Keeps the currently committed ReceivedFolder when persisted settings exist, falling
            // back to the record's own value only when nothing is loaded.
            string receivedFolder = raw != null ? raw.ReceivedFolder : @record.ReceivedFolder;
            LauncherSettings settings = ImmediateSettingChange.PreserveCommitted(@record with { ReceivedFolder = receivedFolder }, mainWindow._settingsService.Raw);
            // With an override, the matching folder entry is replaced by ID, but only after
            // checking that the folder still exists and has not moved elsewhere.
            if (folderOverride != null)
            {
                // Source list order: the persisted folders, then the record's folders, then an
                // empty list.
                List<FolderEntry> folders = mainWindow._settingsService.Raw?.Folders ?? @record.Folders ?? new List<FolderEntry>();
                FolderEntry persisted = folders.FirstOrDefault(MatchesPersistedFolder);
                FolderEntry live = mainWindow._folders.FirstOrDefault(MatchesLiveFolder);
                // Aborts when the folder is gone from either list, or when its persisted path
                // matches none of the live path, the override path, or the expected previous path.
                // Example: persisted /a, live /b, override /c, expected /a passes, and expected /d
                // aborts.
                if (persisted == null
                    || live == null
                    || (persisted.LocalPath != live.LocalPath && persisted.LocalPath != folderOverride.LocalPath && persisted.LocalPath != expectedPreviousBindingPath))
                {
                    return false;
                }

                // Rebuilds the list in its original order, swapping in the override only for
                // entries with the same FolderId.
                settings = settings with { Folders = folders.Select(ApplyFolderOverride).ToList() };
            }

            // The concrete SettingsService saves through TrySaveRawAsync. Any other implementation
            // goes through the shared save-with-readback path. Either way the boolean result is
            // returned.
            if (mainWindow._settingsService is SettingsService settingsService)
            {
                return await settingsService.TrySaveRawAsync(settings);
            }

            return await MainWindow.SaveWithReadbackAsync(mainWindow._settingsService, settings);
        }

        /// <summary>
        /// Uses ordinal string equality, so two null IDs also match.
        /// </summary>
        internal bool MatchesPersistedFolder(FolderEntry folder)
        {
            return folder.FolderId == folderOverride.FolderId;
        }

        internal bool MatchesLiveFolder(FolderEntry folder)
        {
            return folder.FolderId == folderOverride.FolderId;
        }

        internal FolderEntry ApplyFolderOverride(FolderEntry folder)
        {
            // Returns the override object itself, not a copy, for the matching entry.
            return folder.FolderId == folderOverride.FolderId ? folderOverride : folder;
        }
    }

    /// <summary>
    /// Carries the relay URL, token and optional polling lease for background folder-key envelope
    /// maintenance.
    /// </summary>
    private sealed class FolderKeyMaintenance
    {
        public PendingJoinPollingOwner.Lease pollingLease;

        public MainWindow mainWindow;

        public string apiServerUrl;

        public string accessToken;

        /// <summary>
        /// With no lease, maintenance is always treated as current. With one, the window's
        /// pending-join owner must still recognize that lease.
        /// </summary>
        internal bool IsPollingCurrent()
        {
            return pollingLease == null || mainWindow._pendingJoinPollingOwner.IsCurrent(pollingLease);
        }

        /// <summary>
        /// Passes the completion source to the window's maintenance routine so that routine can
        /// signal it.
        /// </summary>
        internal Task MaintainEnvelopesAsync(TaskCompletionSource criticalDone)
        {
            return mainWindow.MaintainFolderKeyEnvelopesAsync(apiServerUrl, accessToken, criticalDone);
        }
    }

    /// <summary>
    /// Captures the account, transfer owner, relay, token and lease that were in force when a
    /// pending-join step started.
    /// </summary>
    private sealed class PendingJoinBinding
    {
        public MainWindow mainWindow;

        public long generation;

        public TransferOperationContext owner;

        public string apiServerUrl;

        public string accessToken;

        public PendingJoinPollingOwner.Lease pollingLease;

        internal bool IsCurrent()
        {
            return !mainWindow._isClosing
                && !mainWindow._signOutInProgress
                && mainWindow._accountGeneration.IsCurrent(generation)
                && mainWindow.IsCurrentTransferContext(owner)
                && string.Equals(owner.OwnerRelay, apiServerUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                && string.Equals(mainWindow._auth.GetAccountAccessTokenForRelay(apiServerUrl), accessToken, StringComparison.Ordinal)
                && (pollingLease == null || mainWindow._pendingJoinPollingOwner.IsCurrent(pollingLease));
        }
    }

    /// <summary>
    /// Carries what is needed to decide whether a device E2E key publication may still proceed,
    /// plus access to the device key pair and to this user's membership.
    /// </summary>
    private sealed class DeviceE2ePublication
    {
        public MainWindow mainWindow;

        public CancellationToken cancellationToken;

        public PendingJoinPollingOwner.Lease pollingLease;

        public DeviceE2ePublicationBinding publicationBinding;

        public string serverUrl;

        public string accessToken;

        /// <summary>
        /// The checks run in order: this process holds Mac own-key custody, the window is not
        /// closing, the token is not cancelled, and the lease, if any, is current. Only then is the
        /// binding compared against the current account generation, publication principal and
        /// device ID.
        /// </summary>
        internal bool IsPublicationCurrent()
        {
            if (MacOwnKeyCustody.IsCurrentProcessCustody() && !mainWindow._isClosing && !cancellationToken.IsCancellationRequested)
            {
                if (pollingLease == null || mainWindow._pendingJoinPollingOwner.IsCurrent(pollingLease))
                {
                    return publicationBinding.Matches(mainWindow._accountGeneration.Capture(), mainWindow.ResolveDeviceE2ePublicationPrincipal(), mainWindow._deviceId);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the window's folder key store, creating the key pair if it does not exist yet.
        /// </summary>
        internal DeviceKeyPair GetDeviceKeyPair()
        {
            return mainWindow._folderKeyStore.GetOrCreateDeviceKeyPair();
        }

        /// <summary>
        /// True only for this verified user's membership with a status of exactly "active". The
        /// comparison is case-sensitive, so "Active" does not match.
        /// </summary>
        internal bool IsActiveSelf(FolderMemberDto member)
        {
            return member.UserId == mainWindow._verifiedUserId && member.Status == "active";
        }
    }
}
