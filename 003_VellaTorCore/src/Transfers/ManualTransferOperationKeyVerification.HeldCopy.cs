/*
 * Caches a fingerprint of the last verified key set, bound to the device public key, so later
 * loads can return the local key set while its fingerprint still matches instead of verifying
 * again. LoadAsync calls are serialized by the gate.
 */
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed class ManualTransferOperationKeyVerification : IDisposable
{
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet>> _verified;
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet>> _local;
    private readonly Func<DeviceKeyPair> _device;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null forces the next LoadAsync through the verified loader.
    /// </summary>
    private string? _fingerprint;
    private bool _disposed;

    public ManualTransferOperationKeyVerification(Func<CancellationToken, Task<ContactClipboardKeySet>> verified, Func<CancellationToken, Task<ContactClipboardKeySet>> local, Func<DeviceKeyPair> device) { _verified = verified; _local = local; _device = device; }

    /// <summary>
    /// Hashes the device public key with the key set's canonical public bytes, so a change to
    /// either one forces verification again.
    /// </summary>
    private string Fingerprint(ContactClipboardKeySet key) { using var device = _device(); return Convert.ToHexString(SHA256.HashData(ManualTransferE2eProtocol.Encode("operation-key-verification", [ContactClipboardCanonical.Text(device.ExportPublicKeyBase64()), key.ExportPublic().CanonicalBytes()]))); }

    public async Task<ContactClipboardKeySet> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_fingerprint is not null)
            {
                // The caller takes ownership of the returned local key set; on a mismatch it is
                // disposed here.
                var local = await _local(ct);
                try
                {
                    var current = Fingerprint(local);
                    if (_fingerprint == current)
                    {
                        return local;
                    }
                }
                catch { local.Dispose(); throw; }
                local.Dispose();
                // Mismatch: drop the cache and fall through to verification.
                _fingerprint = null;
            }
            var key = await _verified(ct);
            try { _fingerprint = Fingerprint(key); return key; }
            catch { key.Dispose(); throw; }
        }
        catch
        {
            // Any failure, including cancellation, clears the cache so the next load verifies
            // again.
            _fingerprint = null;
            throw;
        }
        finally { _gate.Release(); }
    }

    public async Task<ContactClipboardKeySet> LoadForPollAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this); ct.ThrowIfCancellationRequested();
        // Bypasses the gate and the fingerprint comparison.
        return await _local(ct);
    }

    public void Invalidate() => _fingerprint = null;
    /// <summary>
    /// Marks disposed, so later LoadAsync calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose() { _disposed = true; _fingerprint = null; }
}
