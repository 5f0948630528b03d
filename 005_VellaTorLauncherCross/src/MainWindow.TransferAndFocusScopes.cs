/*
 * Small nested helper classes capture a snapshot of MainWindow state, such as the account
 * generation, auth service, cancellation source, tokens and dialogs, so that async work and UI
 * callbacks can check later that the snapshot still matches before they act. The manual-transfer
 * key scope posts this device's end-to-end public key to the relay, one caller at a time. It also
 * reads or pins contact keys in the contact clipboard security store, checking the transfer
 * service before and after each store access. The other classes hold the same kind of currency
 * checks and captured arguments for sub-device coverage, remote browsing, dialogs, focus restoring
 * after the remove-folder overlay, and sending from the shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
	private sealed partial class ManualTransferKeyScope
	{
		/// <summary>
		/// Posts the device key only when it differs from the last successfully posted publication,
		/// so repeated calls with an unchanged key return at once without an HTTP request. The
		/// cached publication is set only after the POST succeeds and a re-read still matches.
		/// </summary>
		internal async Task<string> PublishDeviceKeyAsync(string token, CancellationToken ct)
		{
			// The wait sits outside the try, so a wait cancelled by ct throws without calling
			// Release for a slot that was never taken.
			await devicePublicationGate.WaitAsync(ct);
			try
			{
				var publication = ReadDeviceKeyPublication(ct);
				if (publication == Volatile.Read(ref publishedDeviceKey))
					return publication.PublicKey;
				// The cache is cleared before the request, so a failure at any later step leaves
				// no publication marked as posted.
				Interlocked.Exchange(ref publishedDeviceKey, null);
				using var http = RelayScope.OpenClient(token, TimeSpan.FromSeconds(25));
				using var response = await http.PostAsJsonAsync(RelayScope.server + "/me/device-e2e-key",
					new { e2ePublicKey = publication.PublicKey, replace = true }, ct);
				// Checked again after the await, before the response status is looked at.
				service.CheckCurrent(ct);
				if (!response.IsSuccessStatusCode)
				{
					DiagLog.Warn("MANUAL-E2E", $"local-device-key HTTP {(int)response.StatusCode}");
					throw new VellaTor.Core.Transfers.ManualTransferE2eHttpException(
						response.StatusCode);
				}
				// If the local key changed while the POST was in flight, the relay now holds an
				// older key, so the call fails rather than caching it.
				if (publication != ReadDeviceKeyPublication(ct))
					throw new VellaTor.Core.Transfers.ManualTransferE2eException("manual_e2e_session_changed");
				Volatile.Write(ref publishedDeviceKey, publication);
				return publication.PublicKey;
			}
			catch
			{
				// Any failure, cancellation included, leaves the cache empty before rethrowing.
				Interlocked.Exchange(ref publishedDeviceKey, null);
				throw;
			}
			finally
			{
				devicePublicationGate.Release();
			}
		}

		/// <summary>
		/// Runs synchronously and wraps the result in a completed task. Trust is looked up per
		/// (relay, participant, remote) scope, and the result is the pinned key set or null, as
		/// returned by ManualTransferContactTrust.Pinned.
		/// </summary>
		internal Task<VellaTor.Core.Crypto.ContactClipboardPublicKeySet?> ReadPeerPublicKeyAsync(
			Guid remote, CancellationToken ct)
		{
			service.CheckCurrent(ct);
			var security = RelayScope.host.GetOrCreateContactClipboardSecurityStore(ct);
			var trust = security.LoadTrust(VellaTor.Core.Crypto.ContactTrustScope.Create(
				relay, RelayScope.participant, remote));
			service.CheckCurrent(ct);
			return Task.FromResult<VellaTor.Core.Crypto.ContactClipboardPublicKeySet?>(ManualTransferContactTrust.Pinned(trust));
		}

		/// <summary>
		/// Hands the candidate to the first-use trust logic for the (relay, participant, remote)
		/// scope. The success log is written only when pin is true and a key set comes back.
		/// </summary>
		internal Task<VellaTor.Core.Crypto.ContactClipboardPublicKeySet?> PinPeerPublicKeyAsync(
			Guid remote, VellaTor.Core.Crypto.ContactClipboardPublicKeySet candidate,
			bool pin, CancellationToken ct)
		{
			service.CheckCurrent(ct);
			var security = RelayScope.host.GetOrCreateContactClipboardSecurityStore(ct);
			var remaining = ManualTransferContactTrust.FirstUse(security,
				VellaTor.Core.Crypto.ContactTrustScope.Create(
					relay, RelayScope.participant, remote),
				candidate, pin);
			service.CheckCurrent(ct);
			if (pin && remaining is not null)
			{
				DiagLog.Ok("MANUAL-E2E",
					$"contact key pinned on first use contact={remote:N}");
			}
			return Task.FromResult<VellaTor.Core.Crypto.ContactClipboardPublicKeySet?>(remaining);
		}
	}

	/// <summary>
	/// Captures the owner scope and token so a bearer refresh can be passed as a parameterless
	/// method. It forwards the owner's service and relay server to the host.
	/// </summary>
	private sealed class ManualTransferBearerRefresh
	{
		public CancellationToken ct;
		public ManualTransferKeyScope owner;

		internal Task<string> RefreshAsync()
		{
			return owner.RelayScope.host.RefreshManualTransferBearerAsync(owner.service, owner.RelayScope.server, ct);
		}
	}

	private sealed class ManualTransferGenerationGuard
	{
		public CancellationToken ct;
		public ManualTransferKeyScope owner;

		/// <summary>
		/// The service check runs inside the generation-guarded callback, so the generation check
		/// and the service check both pass before action runs.
		/// </summary>
		internal bool TryExecuteIfCurrent(Func<bool> action)
		{
			return owner.RelayScope.host._accountGeneration.TryExecuteIfCurrent(owner.RelayScope.generation, () =>
			{
				owner.service.CheckCurrent(ct);
				return action();
			});
		}
	}

	/// <summary>
	/// Holds the profile, endpoint, device id and session seen when the tester identity was set up.
	/// </summary>
	private sealed class NativeTesterIdentityCheck
	{
		public MainWindow window;
		public long generation;
		public string profilePath;
		public string rawEndpoint;
		public string endpoint;
		public string localDeviceId;
		public AgentAuthSessionFile session;

		/// <summary>
		/// Cheap window and configuration checks run first. The endpoint text is trimmed and has
		/// trailing slashes removed before comparison, so "host/ " matches a stored "host". The
		/// resolved API base URL must also match again.
		/// </summary>
		internal bool IsStillCurrent()
		{
			if (window._isClosing || window._signedOutDeliberately ||
				!window._accountGeneration.IsCurrent(generation) ||
				!LauncherRuntimeOptions.TryGetNativeTesterIdentityConfiguration(out var configuredProfile, out _, out _) ||
				!string.Equals(profilePath, configuredProfile, StringComparison.Ordinal) ||
				!string.Equals(rawEndpoint, (window.ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), StringComparison.Ordinal) ||
				!string.Equals(endpoint, RelayEndpointResolver.ResolveApiBaseUrl(rawEndpoint).TrimEnd('/'), StringComparison.Ordinal) ||
				!string.Equals(localDeviceId, window._deviceId, StringComparison.Ordinal))
			{
				return false;
			}
			// The live session must exist, be unexpired, and match the snapshot's access token,
			// refresh token, device id and owner, so any token refresh or account switch makes the
			// check fail.
			var current = window._auth.ReadAccountSession();
			return current is not null &&
				current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow &&
				string.Equals(current.AccessToken, session.AccessToken, StringComparison.Ordinal) &&
				string.Equals(current.RefreshToken, session.RefreshToken, StringComparison.Ordinal) &&
				string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal) &&
				string.Equals(current.OwnerUserId, session.OwnerUserId, StringComparison.Ordinal);
		}
	}

	private sealed class OwnDeviceKeyRequestWatch
	{
		public MainWindow window;
		public long generation;
		public string directory;
		public OwnDeviceKeyRequestRecord record;
		public InviteService invites;
		public OwnDeviceKeyContext context;
		public string denyFailure;

		/// <summary>
		/// Custody means this process holds the macOS own-key custody, the window is open, and the
		/// captured generation is still current.
		/// </summary>
		internal bool HoldsCustody()
		{
			return MacOwnKeyCustody.IsCurrentProcessCustody() && !window._isClosing &&
				window._accountGeneration.IsCurrent(generation);
		}

		internal bool IsRequestCurrent()
		{
			// Adds a check that the request record stored in directory still matches the captured
			// record.
			return HoldsCustody() && OwnDeviceKeyRequestRecord.IsStillCurrent(directory, record);
		}

		internal Task<OwnDeviceKeyApprovalRequest.PendingCheck> CheckPendingAsync(CancellationToken token)
		{
			return OwnDeviceKeyApprovalRequest.CheckPendingAsync(invites, context.Token, record.JoinRequestId, token);
		}

		/// <summary>
		/// The request uses the default token rather than the argument. The failure reason text is
		/// stored in denyFailure for the caller, whether or not the deny succeeded.
		/// </summary>
		internal async Task<bool> DenyAsync(CancellationToken _)
		{
			var result = await invites.DenyJoinRequestAsync(record.JoinRequestId, context.Token, default);
			denyFailure = result.FailureReason.ToString();
			return result.IsSuccess;
		}
	}

	private sealed class TransferAccountScope
	{
		public MainWindow window;
		public CancellationTokenSource flight;
		public AuthTokenService auth;
		public long generation;
		public TransferOperationContext owner;
		public string server;

		/// <summary>
		/// Besides the generation and flight checks, the window's auth service must be the same
		/// instance that was captured. Replacing it makes the scope stale even if the generation is
		/// unchanged.
		/// </summary>
		internal bool IsCurrent()
		{
			return !window._isClosing && !window._signOutInProgress && !flight.IsCancellationRequested &&
				ReferenceEquals(window._auth, auth) && window._accountGeneration.IsCurrent(generation) &&
				window.IsCurrentTransferContext(owner);
		}

		internal string ReadAccessToken()
		{
			return auth.GetAccountAccessTokenForRelay(server);
		}

		internal string? ReadOwnerUserId()
		{
			return auth.ReadAccountSession()?.OwnerUserId;
		}
	}

	private sealed class SubDeviceRelayScope
	{
		public MainWindow window;
		public CancellationTokenSource flight;
		public long generation;
		public TransferOperationContext owner;
		public HashSet<string> accountIds;
		public string server;

		/// <summary>
		/// Same checks as the account scope, except for the auth-instance comparison.
		/// </summary>
		internal bool IsCurrent()
		{
			return !window._isClosing && !window._signOutInProgress && !flight.IsCancellationRequested &&
				window._accountGeneration.IsCurrent(generation) && window.IsCurrentTransferContext(owner);
		}
	}

	private sealed class SubDeviceCoverage
	{
		public HashSet<string> covered;
		public SubDeviceRelayScope relayScope;

		/// <summary>
		/// A device counts as uncovered only if it is enabled, is not one of the account's own
		/// device ids, and is not already in covered. For example, a disabled device, or one
		/// already in covered, returns false.
		/// </summary>
		internal bool IsUncovered(FolderSubDevice device)
		{
			return device.Enabled && !relayScope.accountIds.Contains(device.DeviceId) &&
				!covered.Contains(device.DeviceId);
		}
	}

	private sealed class FolderTokenReader
	{
		public string folderPath;
		public FolderIdMatch match;

		/// <summary>
		/// Reads the token through the window's current auth service, not a captured one, using the
		/// relay server of the coverage scope.
		/// </summary>
		internal string ReadFolderAccessToken()
		{
			var scope = match.coverage.relayScope;
			return scope.window._auth.GetFolderAccessTokenForRelay(folderPath, scope.server);
		}
	}

	private sealed class RemoveFolderFocusRequest
	{
		public long generation;
		public MainWindow window;

		internal void FocusCancelButton()
		{
			// A newer focus request bumps the window's generation, so stale requests do nothing.
			// Focus moves only when the overlay is visible and is the topmost visible layer.
			if (generation != window._removeFolderFocusGeneration || !window.RemoveFolderOverlay.IsVisible)
				return;
			var topmost = window.TopmostVisibleLayer();
			if (ReferenceEquals(topmost?.Host, window.RemoveFolderOverlay))
				window.RemoveFolderCancelButton.Focus();
		}
	}

	private sealed class RemoveFolderFocusReturn
	{
		public MainWindow window;
		public long generation;
		public Control returnFocus;

		/// <summary>
		/// Restores focus only after the overlay has closed, and only if the target is still
		/// visible, enabled and attached.
		/// </summary>
		internal void RestoreFocus()
		{
			var topmost = window.TopmostVisibleLayer();
			if (generation != window._removeFolderFocusGeneration || window.RemoveFolderOverlay.IsVisible ||
				returnFocus is null || !returnFocus.IsEffectivelyVisible || !returnFocus.IsEnabled ||
				!returnFocus.IsAttachedToVisualTree())
			{
				return;
			}
			// When another layer is topmost, focus goes back only if the target lies inside that
			// layer, so focus never lands behind an open overlay. With no visible layer, focus is
			// restored.
			if (topmost is { } layer &&
				!returnFocus.GetVisualAncestors().Any(visual => ReferenceEquals(visual, layer.Host)))
			{
				return;
			}
			returnFocus.Focus();
		}
	}

	private sealed class RenamePreservedCopyRows
	{
		public List<string> texts;

		/// <summary>
		/// Builds one tab-separated row of dismiss key, preserved path, the first flag as "True" or
		/// "False", and texts[index]. texts must have an entry for every index passed in.
		/// </summary>
		internal string FormatRow((RenamePreservedCopyEntry, bool, bool) item, int index)
		{
			return item.Item1.DismissKey() + "\t" + item.Item1.PreservedRelativePath + "\t" +
				item.Item2.ToString() + "\t" + texts[index];
		}
	}

	private sealed class RemoteBrowseScope
	{
		public MainWindow window;
		public CancellationToken lifecycleCancellationToken;
		public long generation;
		public ServerFolderService serverFolders;
		public string accessToken;

		internal bool IsCurrent()
		{
			return !window._isClosing && !lifecycleCancellationToken.IsCancellationRequested &&
				window._accountGeneration.IsCurrent(generation);
		}

		/// <summary>
		/// Browse and mkdir calls use the captured access token and a default cancellation token.
		/// Callers check IsCurrent separately.
		/// </summary>
		internal Task<RemoteBrowseResult> BrowseListAsync(string deviceId, string path)
		{
			return serverFolders.BrowseListAsync(accessToken, deviceId, path, default);
		}

		internal Task<RemoteBrowseResult> BrowseMkdirAsync(string deviceId, string parent, string name)
		{
			return serverFolders.BrowseMkdirAsync(accessToken, deviceId, parent, name, default);
		}

		internal string? FindBindingDisplayName(string deviceId, string path)
		{
			return window.FindServerBinding(deviceId, path)?.DisplayName;
		}
	}

	private sealed class ConnectServerDialogScope
	{
		public MainWindow window;
		public long generation;
		public ConnectServerDialog dialog;

		internal bool IsCurrent()
		{
			return !window._isClosing && window._accountGeneration.IsCurrent(generation);
		}

		/// <summary>
		/// Clears the window's reference only if it still points to this dialog, so closing an
		/// older dialog cannot clear a newer one.
		/// </summary>
		internal void OnDialogClosed(object? sender, EventArgs e)
		{
			if (ReferenceEquals(window._connectServerDialog, dialog))
				window._connectServerDialog = null;
		}
	}

	private sealed class ConfirmDialogButtons
	{
		public Window dialog;

		/// <summary>
		/// The dialog result is false for cancel and true for confirm.
		/// </summary>
		internal void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			dialog.Close(false);
		}

		internal void OnConfirmClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			dialog.Close(true);
		}
	}

	private sealed class ShellSendRequest
	{
		public MainWindow window;
		public ShellActionRequest request;
		public string failedTitle;

		/// <summary>
		/// Returns 0 on every path. Results are reported through the window's shell result UI
		/// rather than the return value.
		/// </summary>
		internal async Task<int> SendAsync()
		{
			if (window._isClosing)
				return 0;
			var (admission, chosen) = await ShellSendFlow.AdmitAsync<ManualSendTarget>(IsComposerBusy,
				() => window.WaitForShellTargetAsync(request.Target, AllTargets));
			if (admission != ShellSendAdmission.Admitted || !chosen.HasValue)
			{
				window.ShowShellActionResult(failedTitle,
					Loc.T(admission == ShellSendAdmission.ComposerBusy ? "Shell_Send_ComposerBusy" : "Shell_Send_TargetGone"),
					true);
				return 0;
			}
			var target = chosen.Value;
			// Labels a single file by its name and several files by a localized count.
			var label = request.Paths.Count == 1
				? Path.GetFileName(request.Paths[0])
				: Loc.TF("Shell_Send_FileCount", request.Paths.Count);
			var result = await window.RunShellSendAsync(label, () => request.Paths.Count == 1
				? window.SendFileToTargetAsync(request.Paths[0], Path.GetFileName(request.Paths[0]), target, null, null)
				: window.SendCollectionFromShellAsync(request.Paths, target));
			window.ReportShellSend(result, target, Loc.TF("Shell_Send_SentTitle", target.DisplayName), failedTitle);
			// Multi-file sends that were not sent, or gave no result, discard the files added to
			// the send view.
			if ((result.Verdict is ShellSendVerdict.NotSent or ShellSendVerdict.NoResult) && request.Paths.Count > 1)
				window._manualSendView.DiscardShellFiles(request.Paths);
			return 0;
		}

		internal IEnumerable<ManualSendTarget> AllTargets()
		{
			return window._manualSendView.OwnDeviceTargets.Concat(window._manualSendView.ContactSendTargets);
		}

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the composer is busy if it holds a draft, or if
		/// several paths are being sent and the view does not accept files.
		/// </summary>
		internal bool IsComposerBusy()
		{
			return window._manualSendView.HoldsDraft ||
				request.Paths.Count > 1 && !window._manualSendView.AcceptsFiles;
		}
	}

	private sealed partial class ShellClipboardSendRequest
	{
		public MainWindow window;
		public ShellActionRequest request;
		public string failedTitle;
		public string filePath;

		internal IEnumerable<ManualSendTarget> ContactTargets()
		{
			// With the contact clipboard unavailable, no contact targets are offered.
			if (!window._manualSendView.ContactClipboardAvailable)
				return Array.Empty<ManualSendTarget>();
			return window._manualSendView.ContactSendTargets;
		}

		internal bool IsComposerBusy()
		{
			return window._manualSendView.HoldsDraft;
		}

		internal (string, bool) ReadClipboardText()
		{
			return ShellClipboardText.Read(filePath);
		}
	}
}
