/*
 * Loads a contact key set, going to the verified source the first time and again after any
 * mismatch, failure or invalidation. LoadAsync runs one call at a time under a one-slot semaphore.
 * It remembers a SHA-256 fingerprint that binds the device public key to the verified key set. On
 * later calls it returns the local key set only while that fingerprint matches; otherwise it
 * disposes the local set and fetches from the verified source again. LoadForPollAsync reads the
 * local source with no lock or fingerprint check.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed class ManualTransferOperationKeyVerification : IDisposable
{
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet>> _verified;
    private readonly Func<CancellationToken, Task<ContactClipboardKeySet>> _local;
    private readonly Func<DeviceKeyPair> _device;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means nothing is verified yet, so the next LoadAsync goes to _verified.
    /// </summary>
    private string? _fingerprint;
    private bool _disposed;

    public ManualTransferOperationKeyVerification(
        Func<CancellationToken, Task<ContactClipboardKeySet>> verified,
        Func<CancellationToken, Task<ContactClipboardKeySet>> local,
        Func<DeviceKeyPair> device)
    {
        _verified = verified;
        _local = local;
        _device = device;
    }

    /// <summary>
    /// Hashes a fixed context label, the canonical text of the device public key and the key set's
    /// canonical public bytes, returning uppercase hex; the device pair is disposed after each
    /// call.
    /// </summary>
    private string Fingerprint(ContactClipboardKeySet key)
    {
        using var d = _device();
        var pair = ManualTransferE2eProtocol.Encode(
            "operation-key-verification",
            ContactClipboardCanonical.Text(d.ExportPublicKeyBase64()),
            key.ExportPublic().CanonicalBytes());
        return Convert.ToHexString(SHA256.HashData(pair));
    }

    public async Task<ContactClipboardKeySet> LoadAsync(CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_fingerprint is not null)
            {
                var local = await _local(ct);
                var same = false;
                // If fingerprinting throws, the local set is disposed before rethrowing, so the
                // caller neither receives nor leaks it.
                try { same = _fingerprint == Fingerprint(local); }
                catch { local.Dispose(); throw; }
                if (same)
                    return local;
                local.Dispose();
                _fingerprint = null;
            }
            var key = await _verified(ct);
            try
            {
                _fingerprint = Fingerprint(key);
                return key;
            }
            catch
            {
                key.Dispose();
                throw;
            }
        }
        catch
        {
            // Any failure, including cancellation or an error from _verified, clears the
            // fingerprint so the next call verifies again.
            _fingerprint = null;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }


    public async Task<ContactClipboardKeySet> LoadForPollAsync(CancellationToken ct)
    {
        // No gate and no fingerprint comparison: the caller gets whatever the local source
        // returns.
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();
        return await _local(ct);
    }
    public void Invalidate() => _fingerprint = null;
    public void Dispose()
    {
        _disposed = true;
        _fingerprint = null;
    }
}
