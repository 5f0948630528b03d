using System.Security.Cryptography;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A manual-transfer key failure reduced to what may be logged: the exception type, and for the
/// transfer's own exceptions their bounded code, reason code and HTTP status. Messages, paths and
/// key material never appear.
/// </summary>
internal sealed class ManualTransferKeyFault
{
    private readonly Exception _error;

    public ManualTransferKeyFault(Exception error)
    {
        _error = error ?? throw new ArgumentNullException(nameof(error));
    }

    /// <summary>For example "type=ManualTransferE2eException code=manual_e2e_key_unavailable".</summary>
    public string Describe() => _error switch
    {
        ManualTransferE2eException e2e =>
            $"type={nameof(ManualTransferE2eException)} code={e2e.Code}"
            + (e2e.ReasonCode is { } reason ? $" reason={reason}" : string.Empty),
        ManualTransferE2eHttpException http =>
            $"type={nameof(ManualTransferE2eHttpException)} status={(int)http.Status} code={http.Code}",
        CryptographicException => "type=" + nameof(CryptographicException),
        _ => "type=" + _error.GetType().Name,
    };
}
