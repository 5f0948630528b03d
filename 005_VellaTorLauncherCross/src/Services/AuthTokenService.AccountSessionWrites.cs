using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Guarded writes of the account session (the clipboard service's register and retire paths) and
/// the account lifecycle that long polls and targeted sends follow: the lifecycle ends whenever the
/// stored session is cleared or passes to another account.
/// </summary>
public sealed partial class AuthTokenService
{
    /// <summary>Held open (unshared) by the process that is writing the account session.</summary>
    private const string AccountSessionLockSuffix = ".lock";

    private readonly object _lifecycleGate = new();
    private CancellationTokenSource _accountLifecycle = new();
    private long _accountLifecycleGeneration;

    private string AccountSessionLockPath => AccountSessionPath + AccountSessionLockSuffix;

    /// <summary>
    /// True while another VellaTor process holds the account-session write lock of this profile:
    /// a session written now could not be kept.
    /// </summary>
    public bool AccountSessionWritesSuperseded
    {
        get
        {
            if (!File.Exists(AccountSessionLockPath))
            {
                return false;
            }
            try
            {
                using var probe = new FileStream(AccountSessionLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Stores <paramref name="session"/> as the account session through <paramref name="commit"/>,
    /// which runs the write only while its caller is still current. With <paramref name="fanOut"/>
    /// (a relay-issued session) a change of account also ends the current account lifecycle.
    /// False with the reason when nothing was written.
    /// </summary>
    public bool TryPersistAccountSession(
        AgentAuthSessionFile session,
        Func<Func<bool>, bool> commit,
        bool fanOut,
        out AccountSessionPersistRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(commit);
        if (session is null
            || string.IsNullOrWhiteSpace(session.AccessToken)
            || string.IsNullOrWhiteSpace(session.RefreshToken)
            || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || (session.DeviceId is not null && IsPlaceholderDeviceId(session.DeviceId)))
        {
            refusal = AccountSessionPersistRefusal.InvalidSession;
            return false;
        }

        FileStream? writeLock;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AccountSessionLockPath)!);
            writeLock = new FileStream(
                AccountSessionLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            refusal = AccountSessionPersistRefusal.LockUnavailable;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            refusal = AccountSessionPersistRefusal.LockFault;
            return false;
        }

        using (writeLock)
        {
            var previousOwner = ReadAccountSession()?.OwnerUserId?.Trim();
            var ran = false;
            var written = false;
            var committed = commit(() =>
            {
                ran = true;
                written = WriteAccountSession(session);
                return written;
            });
            if (!ran)
            {
                refusal = AccountSessionPersistRefusal.Superseded;
                return false;
            }
            if (!committed || !written)
            {
                refusal = AccountSessionPersistRefusal.LockFault;
                return false;
            }
            if (fanOut
                && !string.IsNullOrWhiteSpace(previousOwner)
                && !string.Equals(previousOwner, session.OwnerUserId?.Trim(), StringComparison.Ordinal))
            {
                RetireAccountLifecycle();
            }
        }
        refusal = AccountSessionPersistRefusal.None;
        return true;
    }

    /// <summary>
    /// Deletes the account session through <paramref name="commit"/> and ends the account
    /// lifecycle. False when the caller was superseded or the file could not be removed.
    /// </summary>
    public bool TryClearAccountSession(Func<Func<bool>, bool> commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        if (!commit(ClearAccountSession))
        {
            return false;
        }
        RetireAccountLifecycle();
        return true;
    }

    /// <summary>A check that stays true until the account lifecycle current at capture ends.</summary>
    public Func<bool> CaptureAccountLifecycleGuard()
    {
        var captured = Interlocked.Read(ref _accountLifecycleGeneration);
        return () => Interlocked.Read(ref _accountLifecycleGeneration) == captured;
    }

    /// <summary>A token cancelled when the account lifecycle current at capture ends.</summary>
    public CancellationToken CaptureAccountLifecycleToken()
    {
        lock (_lifecycleGate)
        {
            return _accountLifecycle.Token;
        }
    }

    /// <summary>Ends the current account lifecycle: guards turn false and tokens are cancelled.</summary>
    private void RetireAccountLifecycle()
    {
        CancellationTokenSource retired;
        lock (_lifecycleGate)
        {
            Interlocked.Increment(ref _accountLifecycleGeneration);
            retired = _accountLifecycle;
            _accountLifecycle = new CancellationTokenSource();
        }
        retired.Cancel();
    }
}
