using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Third tri-state read. <see cref="NotFound"/> is only available when
    /// the backend proves the named item is absent; every other backend
    /// failure must remain <see cref="Unavailable"/> so we cannot overwrite
    /// a credential just because the backend failed temporarily.
    /// </summary>
    internal sealed class SecureStoreReadMonitor
    {
        /// <summary>
        /// A failure is reported again only after ten minutes without one of the same kind, which
        /// limits repeated telemetry for one outage.
        /// </summary>
        internal static readonly TimeSpan FailureEpisode = TimeSpan.FromMinutes(10);

        private readonly string _backend;
        private readonly Action<string, string, string> _capture;
        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new();
        /// <summary>
        /// Keyed by slot with ordinal comparison; each slot keeps only its most recent failure
        /// state and time.
        /// </summary>
        private readonly Dictionary<string, (SecureStoreState State, DateTime At)> _failedSlots =
            new(StringComparer.Ordinal);

        internal SecureStoreReadMonitor(
            string backend,
            Action<string, string, string>? capture = null,
            Func<DateTime>? utcNow = null)
        {
            _backend = backend;
            _capture = capture ?? ((message, category, fingerprint) =>
                Telemetry.CaptureNotice(message, category, new[] { fingerprint }));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        internal bool HasFailures
        {
            get
            {
                lock (_gate)
                {
                    var now = _utcNow();
                    // Counts only Unavailable failures still inside the episode window; Corrupt
                    // slots are reported by HasUnreadableSlots instead.
                    return _failedSlots.Values.Any(failure =>
                        failure.State == SecureStoreState.Unavailable && now - failure.At < FailureEpisode);
                }
            }
        }

        internal bool HasUnreadableSlots
        {
            get
            {
                lock (_gate)
                {
                    var now = _utcNow();
                    return _failedSlots.Values.Any(failure => now - failure.At < FailureEpisode);
                }
            }
        }

        internal SecureStoreRead<T> Read<T>(string slot, Func<SecureStoreRead<T>> read) where T : class
        {
            SecureStoreRead<T> result;
            try
            {
                result = read();
            }
            catch (SecureStoreOperationBug)
            {
                // Programming errors propagate unchanged so they are not hidden as storage
                // outages.
                throw;
            }
            catch (CryptographicException)
            {
                // A cryptographic failure means the stored bytes are present but cannot be opened,
                // which is Corrupt, not absent.
                result = SecureStoreRead<T>.Corrupt();
            }
            catch
            {
                // Any other failure is treated as a temporary backend outage, so callers never act
                // as if the secret were missing.
                result = SecureStoreRead<T>.Unavailable();
            }

            bool first;
            lock (_gate)
            {
                var now = _utcNow();
                // Unavailable is backend-wide, so it reports only when no slot already has a live
                // Unavailable failure; Corrupt reports per slot when it is new, changed or past
                // the window.
                first = result.State switch
                {
                    SecureStoreState.Unavailable => !_failedSlots.Values.Any(failure =>
                        failure.State == SecureStoreState.Unavailable && now - failure.At < FailureEpisode),
                    SecureStoreState.Corrupt => !_failedSlots.TryGetValue(slot, out var previous)
                                               || previous.State != SecureStoreState.Corrupt
                                               || now - previous.At >= FailureEpisode,
                    _ => false
                };
                if (result.IsFailure)
                {
                    _failedSlots[slot] = (result.State, now);
                }
                else
                {
                    // A successful read or a proven NotFound clears that slot, so the next failure
                    // there counts as new.
                    _failedSlots.Remove(slot);
                }
            }
            // Telemetry runs outside the lock so a slow capture never blocks other readers.
            if (first)
                _capture(
                    "Protected key storage is unreadable. Key creation is paused and will retry; no existing identity was replaced.",
                    "launcher-keystore", _backend + "-read-failed");
            return result;
        }
    }

    internal sealed class SecureStoreOperationBug : Exception
    {
        public SecureStoreOperationBug(Exception inner) : base(inner.Message, inner)
        {
        }
    }

    /// <summary>
    /// SecureTokenStore = secrets at rest in the most protected store this
    /// OS offers a per-user app, rather than a readable file. The access
    /// token and the local RSA identity key retire an old device and gate
    /// share links alike, so we take the same precautions here that the
    /// Vault takes with share-link material.
    ///
    /// Backends, chosen ONCE at startup and held for the process — a write
    /// and a read can never straddle different stores:
    ///   • Windows — DPAPI (CurrentUser).
    ///   • macOS   — Keychain.
    ///   • Linux   — Secret Service (libsecret).
    ///   • isolated profiles — a 0600 (user-only) file store on every OS.
    /// </summary>
    internal static class SecureTokenStore
    {
        /// <summary>
        /// The store for this run of the launcher, picked once and reused.
        /// Isolated verification runs keep the existing normalised-profile
        /// file contract on every OS. Routine profiles use the CurrentUser
        /// DPAPI/Keychain/Secret Service stores selected at startup.
        /// </summary>
        public static ISecureTokenStore Create()
        {
            // macOS routine profiles go through MacOwnKeyCustody; every other case uses the plain
            // platform selection below.
            if (LauncherRuntimeOptions.IsIsolatedProfile || !OperatingSystem.IsMacOS())
            {
                return Create(
                    LauncherRuntimeOptions.IsIsolatedProfile,
                    CurrentPlatform());
            }
            return MacOwnKeyCustody.CreateProcessStore(
                LauncherRuntimeOptions.GetVellaTorPath(),
                () => new MacKeychainTokenStore());
        }

        internal static ISecureTokenStore Create(bool isIsolatedProfile, OSPlatform platform)
        {
            return SelectKind(isIsolatedProfile, platform) switch
            {
                SecureTokenStoreKind.WindowsDpapi => new WindowsDpapiTokenStore(),
                SecureTokenStoreKind.MacKeychain => new MacKeychainTokenStore(),
                SecureTokenStoreKind.LinuxSecretService => new LinuxSecretServiceTokenStore(),
                SecureTokenStoreKind.File => new FileSecureTokenStore(),
                _ => new UnsupportedSecureTokenStore()
            };
        }

        internal static SecureTokenStoreKind SelectKind(bool isIsolatedProfile, OSPlatform platform)
        {
            // Isolated profiles always use the file store, whatever the OS.
            if (isIsolatedProfile) return SecureTokenStoreKind.File;
            if (platform == OSPlatform.Windows) return SecureTokenStoreKind.WindowsDpapi;
            if (platform == OSPlatform.OSX) return SecureTokenStoreKind.MacKeychain;
            if (platform == OSPlatform.Linux) return SecureTokenStoreKind.LinuxSecretService;
            return SecureTokenStoreKind.Unsupported;
        }

        private static OSPlatform CurrentPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OSPlatform.Windows;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OSPlatform.OSX;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return OSPlatform.Linux;
            // Any other OS selects Unsupported, which refuses every operation instead of falling
            // back to plaintext.
            return OSPlatform.Create("unsupported");
        }

        /// <summary>
        /// An account id (hex-ish) and a device-key account (hostname + account,
        /// which can carry spaces) go into file names and — through the Linux
        /// Secret Service — into D-Bus attribute values; this keeps those simple.
        /// </summary>
        internal static string Slug(string name)
        {
            // An empty name maps to "_", so a slot name is never empty.
            if (string.IsNullOrEmpty(name))
                return "_";
            var sb = new StringBuilder(name.Length);
            foreach (var c in name)
                sb.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        internal static SecureStoreRead<IReadOnlyList<string>> EnumerateFileSecretNames(
            string storeDirectory, string extension)
        {
            if (string.IsNullOrWhiteSpace(storeDirectory) || string.IsNullOrWhiteSpace(extension))
                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            try
            {
                var attributes = File.GetAttributes(storeDirectory);
                // A reparse point (link or junction) is never enumerated, so a redirected store
                // cannot supply names.
                if ((attributes & FileAttributes.Directory) == 0 ||
                    (attributes & FileAttributes.ReparsePoint) != 0)
                    return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
                // The set removes duplicate logical names, and the ordinal sort gives a stable
                // order across calls.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var path in Directory.EnumerateFiles(
                             storeDirectory, "secret-*" + extension, SearchOption.TopDirectoryOnly))
                {
                    var logical = LogicalSecretNameFromFile(Path.GetFileName(path), extension);
                    if (logical != null) names.Add(logical);
                }
                return SecureStoreRead<IReadOnlyList<string>>.Found(
                    names.OrderBy(name => name, StringComparer.Ordinal).ToArray());
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // The store directory is missing. Only a proven-absent store
                // (its nearest ancestor is a plain directory) reads as empty;
                // any other uncertainty remains Unavailable, never authority.
                var missing = SecureFileSlots.MissingPath(storeDirectory);
                return missing.State == SecureStoreState.NotFound
                    ? SecureStoreRead<IReadOnlyList<string>>.Found(Array.Empty<string>())
                    : SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            }
        }

        /// <summary>
        /// Reverses SecureTokenStore.Slug for the managed file stores only
        /// (share links and signing keys). That layout is deterministic —
        /// secret-{Slug}.{extension}, with '/' and '.' of the logical names
        /// folded to '_' — so a decoy file in the store directory can add
        /// noise but is never treated as an authenticated link.
        /// </summary>
        internal static string? LogicalSecretNameFromFile(string fileName, string extension)
        {
            if (!fileName.StartsWith("secret-", StringComparison.Ordinal) ||
                !fileName.EndsWith(extension, StringComparison.Ordinal))
                return null;
            // Removes the 7-character "secret-" prefix and the extension, leaving only the slugged
            // name.
            var slugged = fileName[7..^extension.Length];
            if (slugged.StartsWith("share-link-key_", StringComparison.Ordinal))
            {
                var hash = slugged["share-link-key_".Length..];
                // Only a 64-digit hex hash is accepted; any other file with this prefix is
                // ignored.
                if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) return null;
                return "share-link-key." + hash;
            }
            if (slugged.StartsWith("sharelink-e2e-v1-", StringComparison.Ordinal))
            {
                var identifier = slugged["sharelink-e2e-v1-".Length..];
                // The name is returned as it stands because this prefix contains no folded '.' to
                // restore.
                return identifier.Length == 64 && identifier.All(Uri.IsHexDigit) ? slugged : null;
            }
            if (slugged.StartsWith("folder-key_", StringComparison.Ordinal))
            {
                var name = slugged["folder-key_".Length..];
                return string.IsNullOrWhiteSpace(name) ? null : "folder-key." + name;
            }
            if (slugged.StartsWith("account-key_", StringComparison.Ordinal))
            {
                var body = slugged["account-key_".Length..];
                var claimed = body.EndsWith("_claimed-account", StringComparison.Ordinal);
                if (claimed)
                    body = body[..^"_claimed-account".Length];
                // Generation-only compatibility spelling. Escapes such as _vNN
                // inside the account portion have a different, unambiguous shape.
                if (body.StartsWith("v", StringComparison.Ordinal) &&
                    int.TryParse(body[1..], out var compatibilityGeneration) &&
                    compatibilityGeneration >= 0)
                {
                    var compatibilityName = $"account-key.v{compatibilityGeneration}";
                    return claimed ? compatibilityName + ".claimed-account" : compatibilityName;
                }
                // The last "_v" separates the account from its generation, so an account
                // containing "_v" still parses, e.g. "abc_v1_v2" gives account "abc_v1" and
                // generation 2.
                var generationMarker = body.LastIndexOf("_v", StringComparison.Ordinal);
                // A marker at index 0 would leave an empty account, so it is rejected.
                if (generationMarker <= 0 ||
                    !int.TryParse(body[(generationMarker + 2)..], out var generation) ||
                    generation < 0)
                    return null;
                var account = body[..generationMarker];
                var logicalName = $"account-key.{account}.v{generation}";
                return claimed ? logicalName + ".claimed-account" : logicalName;
            }
            // Other names are intentionally unsupported: authority is never guessed.
            return slugged == "clipboard-key" ? "clipboard-key" : null;
        }
    }

    /// <summary>
    /// Fail-closed boundary for a platform that cannot provide secure
    /// storage. NEVER substitutes a plaintext store — every operation
    /// rejects the credential rather than persist one the design
    /// explicitly forbids.
    /// </summary>
    internal sealed class UnsupportedSecureTokenStore : ISecureTokenStore
    {
        public bool IsAvailable => false;
        public SecureStoreRead<string> ReadTokenState() => SecureStoreRead<string>.Unavailable();
        public SecureStoreRead<string> ReadSecretState(string name) => SecureStoreRead<string>.Unavailable();
        public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames() =>
            SecureStoreRead<IReadOnlyList<string>>.Unavailable();
        public SecureStoreRead<string> CreateToken(Func<string> createValue) => SecureStoreRead<string>.Unavailable();
        public SecureStoreRead<string> CreateSecret(string name, Func<string> createValue) =>
            SecureStoreRead<string>.Unavailable();
        public string? ReadToken() => null;
        public bool WriteToken(string token) => false;
        public bool ClearToken() => false;
        public string? ReadSecret(string name) => null;
        public bool WriteSecret(string name, string value) => false;
        public bool ClearSecret(string name) => false;
    }

    /// <summary>
    /// Cross-process named mutex serializing read/create/update/delete of one
    /// secret slot. Acquisition failure is UNAVAILABLE, never a signal to
    /// proceed: an unlocked read-then-create can overwrite a freshly
    /// written identity and strand every share under the discarded one.
    /// </summary>
    internal sealed class SecureStoreMutex : IDisposable
    {
        private readonly Mutex _mutex;

        private SecureStoreMutex(Mutex mutex)
        {
            _mutex = mutex;
        }

        /// <summary>
        /// Returns null when the lock cannot be acquired within the
        /// bound — callers treat that as unavailable and back out.
        /// </summary>
        public static SecureStoreMutex? TryAcquire(string scope)
        {
            Mutex? mutex = null;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Upper-casing makes two spellings of the same Windows path lock the same
                    // mutex.
                    scope = scope.ToUpperInvariant(); // user-profile paths are case-insensitive
                }
                // Hashing gives a fixed-length name with no path separators, which named mutexes
                // do not allow.
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
                mutex = new Mutex(false, "VellaTor.Custody." + hash);
                try
                {
                    // Waiting at most ten seconds bounds how long a stuck holder can stall the
                    // caller; a timeout returns null, not ownership.
                    if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                    {
                        mutex.Dispose();
                        return null;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // A crashed holder never corrupts these slots — each
                    // file write stays atomic on its own — so the lock it
                    // held is safe to take over.
                }
                // Reached after both a normal acquisition and an abandoned one; in both cases this
                // thread owns the mutex.
                return new SecureStoreMutex(mutex);
            }
            catch
            {
                mutex?.Dispose();
                return null;
            }
        }

        public void Dispose()
        {
            // Release fails when the calling thread does not own the mutex, so the same thread
            // that acquired it must dispose it.
            try { _mutex.ReleaseMutex(); }
            catch { /* best effort release */ }
            _mutex.Dispose();
        }
    }

    internal static class SecureFileSlots
    {
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal enum CommitPhase
        {
            BeforeCommit,
            DuringCommit,
            AfterCommit
        }

        // Every single-secret store keeps a one-value-per-file invariant.
        // Present-byte protection failures and valid-but-empty files are
        // corrupt markers, never a retired device key, account identity,
        // clipboard key, or missing share-link key.
        internal static SecureStoreRead<string> Read(
            string path,
            Func<byte[], byte[]>? unprotect = null,
            bool trim = true,
            bool requireCheckedParent = true)
        {
            byte[]? sealedBytes = null;
            byte[]? clearBytes = null;
            try
            {
                // An empty file decodes to an empty string and is reported
                // as Corrupt, never as absent.
                string value;
                var bytes = File.ReadAllBytes(path);
                sealedBytes = bytes;
                // When unprotect returns the input array itself, the bytes were not transformed
                // and are zeroed only once below.
                var opened = unprotect == null ? bytes : unprotect(bytes);
                if (opened != bytes)
                {
                    clearBytes = opened;
                }
                // The strict decoder throws on invalid UTF-8, which is reported as Corrupt rather
                // than silently replaced.
                value = StrictUtf8.GetString(opened);
                if (trim)
                {
                    value = value.Trim();
                }
                return string.IsNullOrEmpty(value)
                    ? SecureStoreRead<string>.Corrupt()
                    : SecureStoreRead<string>.Found(value);
            }
            catch (FileNotFoundException)
            {
                // A missing file is NotFound only when MissingPath can prove the surrounding
                // storage is present and plain; a caller that does not require a checked parent
                // takes the absence as it is.
                return requireCheckedParent ? MissingPath(path) : SecureStoreRead<string>.NotFound();
            }
            catch (DirectoryNotFoundException)
            {
                return requireCheckedParent ? MissingPath(path) : SecureStoreRead<string>.NotFound();
            }
            catch (DecoderFallbackException)
            {
                return SecureStoreRead<string>.Corrupt();
            }
            catch (CryptographicException)
            {
                return SecureStoreRead<string>.Corrupt();
            }
            catch (Win32Exception win32) when (
                win32.NativeErrorCode == unchecked((int)0x80090005) ||
                win32.NativeErrorCode == 13)
            {
                // DPAPI rejected the data, or the open was denied.
                return SecureStoreRead<string>.Corrupt();
            }
            catch
            {
                // Sharing violations and transient backend failures are
                // Unavailable, never a proof of absence.
                return SecureStoreRead<string>.Unavailable();
            }
            finally
            {
                // Both the decrypted and the sealed buffers are cleared on every exit path, even
                // after a failure.
                if (clearBytes != null) CryptographicOperations.ZeroMemory(clearBytes);
                if (sealedBytes != null && clearBytes != sealedBytes) CryptographicOperations.ZeroMemory(sealedBytes);
            }
        }

        internal static SecureStoreRead<string> Create(
            string path,
            Func<string> createValue,
            Func<byte[], byte[]>? protect = null,
            Func<byte[], byte[]>? unprotect = null,
            bool trim = true,
            CancellationToken cancellationToken = default,
            Action<CommitPhase>? commitObserver = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The lock covers read, create and commit together, so two processes cannot both see
            // NotFound and each write a different value.
            using var mutex = SecureStoreMutex.TryAcquire(Path.GetFullPath(path));
            if (mutex is null)
            {
                return SecureStoreRead<string>.Unavailable();
            }
            var existing = Read(path, unprotect, trim);
            // Found, Corrupt and Unavailable all return without creating; only a proven absence
            // allows a new value.
            if (existing.State != SecureStoreState.NotFound)
            {
                return existing;
            }
            string value;
            try
            {
                // The value is produced only after absence is proven, so a generator is never run
                // for a slot that already holds a secret.
                value = createValue();
            }
            catch
            {
                return SecureStoreRead<string>.Unavailable();
            }
            cancellationToken.ThrowIfCancellationRequested();
            // A create-only commit fails if another writer placed the file first; reading back
            // then returns that writer's value instead of ours.
            if (!Commit(path, value, protect, createOnly: true, trim, cancellationToken, commitObserver))
            {
                var persisted = Read(path, unprotect, trim);
                // A failed commit that still leaves no file is reported as Unavailable, never as
                // NotFound.
                return persisted.State == SecureStoreState.NotFound
                    ? SecureStoreRead<string>.Unavailable()
                    : persisted;
            }
            // The result is read back from disk, so the caller gets what was persisted, not the
            // in-memory value.
            return Read(path, unprotect, trim);
        }

        /// <summary>
        /// Writes one value, or deletes the file for an empty value.
        /// Never leaves a torn file, and reports failure (false) on any I/O
        /// error so callers can verify persistence.
        /// </summary>
        internal static bool Write(
            string path,
            string value,
            Func<byte[], byte[]>? protect = null,
            Func<byte[], byte[]>? unprotect = null,
            bool trim = true,
            bool requireCheckedParent = true)
        {
            using var mutex = SecureStoreMutex.TryAcquire(Path.GetFullPath(path));
            if (mutex is null)
            {
                return false;
            }
            // Reading first prevents overwriting a slot whose current contents could not be
            // proven.
            var existing = Read(path, unprotect, trim, requireCheckedParent);
            if (existing.IsFailure)
            {
                // A slot that cannot be read is never treated as absent
                // and replaced.
                return false;
            }
            var normalized = trim ? value.Trim() : value;
            if (string.IsNullOrEmpty(normalized))
            {
                // Clear takes the same named mutex again; this works because a mutex is re-entrant
                // for the thread that already owns it.
                return Clear(path, unprotect, trim, requireCheckedParent);
            }
            // An absent slot is written create-only, so a file appearing between the read and the
            // move is never replaced.
            if (!Commit(path, value, protect, createOnly: existing.State == SecureStoreState.NotFound, trim))
            {
                return false;
            }
            var read = Read(path, unprotect, trim, requireCheckedParent);
            // Success requires reading back exactly the normalised value, e.g. " abc\n" with trim
            // stored and read back as "abc".
            return read.State == SecureStoreState.Found &&
                string.Equals(read.Value, normalized, StringComparison.Ordinal);
        }

        internal static bool Clear(
            string path,
            Func<byte[], byte[]>? unprotect = null,
            bool trim = true,
            bool requireCheckedParent = true)
        {
            using var mutex = SecureStoreMutex.TryAcquire(Path.GetFullPath(path));
            if (mutex is null)
            {
                return false;
            }
            var existing = Read(path, unprotect, trim, requireCheckedParent);
            if (existing.IsFailure)
            {
                return false; // a present credential we could not prove absent
            }
            if (existing.State == SecureStoreState.NotFound)
            {
                return true;
            }
            try
            {
                File.Delete(path);
                // Deletion counts only when a fresh read proves the slot is now absent.
                return Read(path, unprotect, trim, requireCheckedParent).State == SecureStoreState.NotFound;
            }
            catch
            {
                return false;
            }
        }

        internal static SecureStoreRead<string> MissingPath(string path)
        {
            try
            {
                File.GetAttributes(path);
                // No exception: something exists where the credential file is
                // expected. Preserve it and let the operator/controller recover.
                return SecureStoreRead<string>.Unavailable();
            }
            catch (FileNotFoundException)
            {
                // The file does not exist; verify the protected storage that
                // should hold it is present and safe before trusting absence.
            }
            catch (DirectoryNotFoundException)
            {
                // A parent is missing too; check the nearest existing ancestor.
            }
            catch
            {
                return SecureStoreRead<string>.Unavailable();
            }

            // Walks up from the file's directory to the nearest existing ancestor; only a plain
            // directory there proves absence.
            for (var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                 directory != null;
                 directory = Path.GetDirectoryName(directory))
            {
                try
                {
                    var attributes = File.GetAttributes(directory);
                    // A link or a non-directory on the path makes absence unprovable, so the
                    // result is Unavailable.
                    return (attributes & FileAttributes.Directory) != 0 &&
                        (attributes & FileAttributes.ReparsePoint) == 0
                        ? SecureStoreRead<string>.NotFound()
                        : SecureStoreRead<string>.Unavailable();
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }
                catch
                {
                    return SecureStoreRead<string>.Unavailable();
                }
            }
            // Reached only when no ancestor exists, even the root, so absence cannot be proven.
            return SecureStoreRead<string>.Unavailable();
        }

        /// <summary>
        /// Crash-safe single-secret write: the complete value goes to a
        /// private owner-only sibling file that is then moved into place.
        /// A create-only commit refuses to replace an existing slot.
        /// </summary>
        private static bool Commit(
            string path, string value, Func<byte[], byte[]>? protect,
            bool createOnly, bool trim, CancellationToken cancellationToken = default,
            Action<CommitPhase>? commitObserver = null)
        {
            // Trim only structural whitespace (tokens/account IDs): some
            // secrets are significant whitespace, notably a detached-
            // signature PEM and its trailing newline.
            var normalized = trim ? value.Trim() : value;
            // Empty values are never written; Write turns them into a Clear before this point.
            if (string.IsNullOrEmpty(normalized)) return false;

            string? tempPath = null;
            byte[]? clearBytes = null;
            byte[]? sealedBytes = null;
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(directory)) return false;
                // Creating the directory is idempotent and is needed before the sibling file can
                // be opened.
                Directory.CreateDirectory(directory);

                // Same directory, hence same volume, so the move below
                // replaces the destination in one step.
                tempPath = Path.Combine(directory,
                    Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));

                // UTF-8 WITHOUT a BOM, strict in both directions.
                clearBytes = StrictUtf8.GetBytes(normalized);
                // When protect is null the sealed and clear buffers are the same array and are
                // zeroed once in finally.
                sealedBytes = protect == null ? clearBytes : protect(clearBytes);

                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough
                };
                // Owner-only from creation on, so the inherited umask never
                // leaves the sibling readable by others.
                if (!OperatingSystem.IsWindows())
                {
                    // Owner read and write only (0600) on Unix.
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }
                using (var stream = new FileStream(tempPath, options))
                {
                    stream.Write(sealedBytes);
                    // Flushed to disk before the move, so after a crash the destination holds
                    // either the old value or a complete new one.
                    stream.Flush(flushToDisk: true);
                }

                commitObserver?.Invoke(CommitPhase.BeforeCommit);
                // Cancellation is checked right up to the move; after the move the value is
                // committed and is not undone.
                cancellationToken.ThrowIfCancellationRequested();
                commitObserver?.Invoke(CommitPhase.DuringCommit);
                cancellationToken.ThrowIfCancellationRequested();
                // With createOnly the move throws when the destination exists, which ends in false
                // and leaves the existing slot unchanged.
                File.Move(tempPath, path, overwrite: !createOnly);
                commitObserver?.Invoke(CommitPhase.AfterCommit);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the caller's to handle, never a failed write.
                throw;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (tempPath != null)
                {
                    // After a successful move the sibling is gone and this delete has nothing to
                    // remove; after a failure it removes the leftover.
                    try { File.Delete(tempPath); }
                    catch { /* best effort temporary cleanup */ }
                }
                if (clearBytes != null) CryptographicOperations.ZeroMemory(clearBytes);
                if (sealedBytes != null && clearBytes != sealedBytes) CryptographicOperations.ZeroMemory(sealedBytes);
            }
        }
    }
}
