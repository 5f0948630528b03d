using Microsoft.AspNetCore.Http;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;

internal static partial class ManualTransferE2eEndpoints
{
    /// <summary>
    /// Refusals of an own-account upload's admission that no retry of the same request can fix;
    /// only these end a staged-body create early. Anything else is left to the upload itself.
    /// </summary>
    private static readonly HashSet<string> UploadPrecheckFinalCodes = new(StringComparer.Ordinal)
    {
        "manual_e2e_admission_mismatch",
        "manual_e2e_expired_or_wrong_relay",
        "manual_e2e_sender_binding_invalid",
        "manual_e2e_wrong_account",
        "manual_e2e_metadata_invalid"
    };

    /// <summary>
    /// Metadata-only admission of an own-account manual transfer (single or batch item, named by
    /// <paramref name="path"/>) before a staged body is accepted for it: the admission header must
    /// appear once, decode, fit the upload limit and pass <see cref="ValidateAdmissionAsync"/>
    /// against the configured relay. No body is read and nothing is written. Null lets the
    /// request go on (also when the header is absent: the upload refuses that itself).
    /// </summary>
    internal static async Task<IResult?> PrecheckUploadAsync(
        HttpRequest request,
        string path,
        AuthAccessValidation session,
        ManualTransferEndpoints.Dependencies d)
    {
        var headers = request.Headers[ManualTransferE2eProtocol.AdmissionHeader];
        if (headers.Count != 1 || string.IsNullOrEmpty(path))
            return null;
        string relay;
        try
        {
            relay = VellaTor.Core.Crypto.ContactClipboardCanonical.NormalizeRelayOrigin(d.options.PublicUrl ?? "");
        }
        catch (FormatException)
        {
            // Without a configured relay origin the e2e routes are off; the upload reports it.
            return null;
        }

        var ct = request.HttpContext.RequestAborted;
        try
        {
            var admission = ManualTransferE2eProtocol.FromHeader<ManualTransferAdmission>(headers[0]!);
            ManualTransferE2eProtocol.Require(
                admission.WireLength > 0 && admission.WireLength <= d.options.MaxUploadBytes,
                "manual_e2e_admission_mismatch");
            await using var db = VellaTor.Core.Data.ServerDb.Create(d.metadataDbPath);
            await db.OpenAsync(ct);
            await ValidateAdmissionAsync(db, null, session, admission, relay, ct);
            return null;
        }
        catch (ManualTransferE2eException refused) when (UploadPrecheckFinalCodes.Contains(refused.Code))
        {
            return Failure(refused.Code, StatusCodes.Status409Conflict, refused.ReasonCode, refused.AccountScope);
        }
        catch (ManualTransferE2eException)
        {
            return null;
        }
        catch (Exception malformed) when (!ct.IsCancellationRequested && IsInvalid(malformed))
        {
            // A header that does not decode can never be admitted.
            return Failure("manual_e2e_metadata_invalid", StatusCodes.Status400BadRequest);
        }
    }
}
