/*
 * Sends one HTTP request for a contact-batch participant through the account-session recovery
 * helper, passing it callbacks that read, refresh and bind a relay bearer token and then issue the
 * request. One local check is shared by these callbacks. It runs before the token read, around
 * request creation and in a final callback, so the send aborts if the operation is cancelled, the
 * transfer context changes or the prepared client goes stale. Two small helpers copy the current
 * contacts and display names so that a batch can hold its own snapshot.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using Avalonia.Controls;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Win32;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        /// <summary>
        /// State a contact batch carries with it: the transfer context it belongs to, an account
        /// generation, contact and display-name snapshots, and the batch's own cancellation token.
        /// </summary>
        private sealed record ContactBatchParticipantContext(
            TransferOperationContext TransferContext,
            long AccountGeneration,
            ContactListItem[] Contacts,
            Dictionary<string, string> DisplayNames,
            CancellationToken Cancellation);

        private Task<HttpResponseMessage> SendContactBatchHttpAsync(
            ManualTransferE2eClient prepared,
            string server,
            ContactBatchParticipantContext context,
            Func<HttpRequestMessage> factory,
            CancellationToken cancellationToken)
        {
            // Checks the per-call token, then the batch token, then whether the transfer context
            // is still current. A context change is reported as the distinct code
            // manual_e2e_session_changed rather than as a cancellation. The prepared client's own
            // check runs last.
            void EnsureCurrent(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                context.Cancellation.ThrowIfCancellationRequested();
                if (!ContactBatchContextCurrent(context.TransferContext))
                {
                    throw new ManualTransferE2eException("manual_e2e_session_changed");
                }

                prepared.CheckCurrent(token);
            }

            return ManualTransferAccountSessionRecovery.SendHttpAsync(
                () =>
                {
                    EnsureCurrent(cancellationToken);
                    return Task.FromResult(_auth.GetAccountAccessTokenForRelay(server));
                },
                refreshToken => RefreshManualTransferBearerAsync(prepared, server, refreshToken),
                bearerToken => ManualTransferAccountSessionRecovery.CreateBoundClient(
                    prepared,
                    bearerToken,
                    TimeSpan.FromMinutes(5),
                    EnsureCurrent,
                    cancellationToken),
                async (http, cancellation) =>
                {
                    EnsureCurrent(cancellation);
                    using var request = factory();
                    // Checked again after the factory builds the request, so a context change or
                    // cancellation that happens while the request is being built stops it before
                    // it is sent.
                    EnsureCurrent(cancellation);
                    // ResponseHeadersRead completes once the headers arrive. The response is
                    // returned undisposed, so the caller must read and dispose the body.
                    return await http.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellation).ConfigureAwait(false);
                },
                cancellation =>
                {
                    EnsureCurrent(cancellation);
                    return Task.CompletedTask;
                },
                cancellationToken);
        }

        /// <summary>
        /// ToArray copies the contact list, so later changes to the store do not alter this
        /// snapshot.
        /// </summary>
        private ContactListItem[] CaptureContactBatchContacts() =>
            _contactStore.Current.Contacts.ToArray();

        /// <summary>
        /// The copy uses ordinal key comparison, so lookups are exact and case-sensitive.
        /// </summary>
        private Dictionary<string, string> CaptureContactBatchDisplayNames() =>
            new(_contactDisplayNames, StringComparer.Ordinal);
    }
}
