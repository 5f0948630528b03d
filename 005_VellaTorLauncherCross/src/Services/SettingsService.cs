/*
 * Keeps the launcher settings in a JSON file whose API token is always blanked on disk and held
 * instead in a secure token store. LoadAsync reads the live file, falling back to a ".previous"
 * copy. It then applies consent, folder and device-id migrations, attaches the token from the
 * store, publishes Raw and Current, and may write a token-free file back. Every save goes through
 * EnqueueWriteAsync, which chains writes on one per-instance tail task. A process-wide semaphore
 * then orders the file writes. Each write skips once custody writes are paused or the store's
 * backend generation moves.
 */
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// <see cref="ISettingsService"/> implementation.
/// Loads/saves <c>launcher-settings.json</c> at the runtime path resolved via
/// <see cref="LauncherRuntimeOptions"/>.
/// Path resolution happens once at construction — stable for the session.
/// A corrupt file keeps the last snapshot (the file is not wiped) and is logged.
/// </summary>
public sealed class SettingsService : ISettingsService, ISettingsWriteBarrier
{
    /// <summary>
    /// Resolved once in the constructor, so a session never switches files even if runtime options
    /// change later.
    /// </summary>
    private readonly string _settingsPath;
    private readonly ISecureTokenStore _secureTokenStore;
    private readonly IFolderRemovalIntentStore _folderRemovalIntentStore;
    /// <summary>
    /// Receives the path, the JSON text and whether the existing ".previous" copy must be kept;
    /// production passes AtomicWriteAllText.
    /// </summary>
    private readonly Action<string, string, bool> _atomicWrite;
    /// <summary>
    /// Int flag read with Volatile and reset with Interlocked: 1 after a load recovered from the
    /// ".previous" copy, so the next write does not overwrite that copy with the unreadable live
    /// file; every file write sets it back to 0.
    /// </summary>
    private int _preserveRecoveryCopy;
    /// <summary>
    /// Normalized token last read from or written to the secure store; set to null after a
    /// confirmed clear, and compared with the in-memory token to decide whether a sanitized write
    /// can drop the file's token.
    /// </summary>
    private string? _lastConfirmedProtectedToken;
    /// <summary>
    /// Backend generation at the moment _lastConfirmedProtectedToken was confirmed; a different
    /// current generation makes PersistTokenTransition write again.
    /// </summary>
    private long _lastConfirmedProtectedTokenGeneration;
    /// <summary>
    /// Appended to the full settings path, so the backup sits beside the live file as
    /// "launcher-settings.json.previous".
    /// </summary>
    private const string PreviousSuffix = ".previous";

    // One process-wide writer.
    private static readonly SemaphoreSlim WriteSemaphore = new(1, 1);

    /// <summary>
    /// Case-insensitive names let keys in any casing bind; MigrateLegacyFolderRootFlags matches
    /// "Folders" and "RootEstablished" case-insensitively to stay consistent with this.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>Raw DTO backing all reads/writes — includes concerns the snapshot deliberately hides
    /// (token, folder_path for compat).</summary>
    public LauncherSettings? Raw { get; private set; }
    /// <summary>
    /// Stays Empty until a load or save succeeds; each update replaces the whole snapshot rather
    /// than mutating it.
    /// </summary>
    public LauncherSettingsSnapshot Current { get; private set; } = LauncherSettingsSnapshot.Empty;

    /// <summary>
    /// Raised at the end of every LoadAsync that got settings, even with nothing changed, and after
    /// every successful SaveRawCoreAsync; the load-time sanitized write does not raise it.
    /// </summary>
    public event EventHandler<LauncherSettingsSnapshot>? Changed;

    /// <summary>Production constructor — resolves the settings path from runtime options.</summary>
    public SettingsService() : this(SecureTokenStore.Create())
    {
    }

    internal SettingsService(ISecureTokenStore secureTokenStore)
        : this(secureTokenStore, FolderRemovalIntentStore.CreateDefault())
    {
    }

    /// <summary>
    /// Wraps the static AtomicWriteAllText so the preserve flag reaches the real writer.
    /// </summary>
    internal SettingsService(ISecureTokenStore secureTokenStore, IFolderRemovalIntentStore folderRemovalIntentStore)
        : this(
            secureTokenStore,
            folderRemovalIntentStore,
            (path, content, preservePreviousCopy) => AtomicWriteAllText(path, content, preservePreviousCopy))
    {
    }

    /// <summary>
    /// Adapts a two-argument writer by dropping the preserve flag, so such a writer never learns
    /// that the ".previous" copy must be kept.
    /// </summary>
    internal SettingsService(
        ISecureTokenStore secureTokenStore,
        IFolderRemovalIntentStore folderRemovalIntentStore,
        Action<string, string> atomicWrite)
        : this(secureTokenStore, folderRemovalIntentStore, (path, content, _) => atomicWrite(path, content))
    {
    }

    internal SettingsService(
        ISecureTokenStore secureTokenStore,
        IFolderRemovalIntentStore folderRemovalIntentStore,
        Action<string, string, bool> atomicWrite)
    {
        _secureTokenStore = secureTokenStore ?? throw new ArgumentNullException(nameof(secureTokenStore));
        _folderRemovalIntentStore = folderRemovalIntentStore ??
            throw new ArgumentNullException(nameof(folderRemovalIntentStore));
        _atomicWrite = atomicWrite ?? throw new ArgumentNullException(nameof(atomicWrite));
        // The constructor only resolves the path; nothing is read until LoadAsync runs.
        _settingsPath = LauncherRuntimeOptions.GetVellaTorPath("launcher-settings.json");
    }

    /// <summary>
    /// A missing file leaves Raw, Current and the file untouched and raises nothing; any exception
    /// is caught below, so earlier Raw and Current survive a failed reload.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                // Falls back to the ".previous" copy when the live file does not deserialize; Json
                // is the text of whichever file supplied Raw.
                var expectedError = await ReadSettingsWithFallbackAsync().ConfigureAwait(false);
                var json = expectedError.Json;
                var raw = expectedError.Raw;
                // Null means neither file gave settings, so nothing is applied or written and
                // Changed is not raised.
                if (raw != null)
                {
                    // This consent value comes from the live file's text even when Raw came from
                    // the ".previous" copy.
                    var errorValue = expectedError.LiveErrorReportingEnabled;
                    // Must be set before any write below so the recovery write keeps the backup
                    // instead of copying the broken live file over it.
                    if (expectedError.FromPreviousFile)
                        Volatile.Write(ref _preserveRecoveryCopy, 1);
                    // Starts true after recovery so the recovered settings are written back over
                    // the unreadable live file.
                    var changed = expectedError.FromPreviousFile;
                    // Consent is only offered as on when both the deserialized flag and the value
                    // read from the live text are true; a failed publish forces it off.
                    var envPublished =
                        DiagnosticsConsentHandoff.TryApplyLoadedLauncherPreference(
                            raw.ErrorReportingEnabled && errorValue, out var errorEnabled);
                    if (!envPublished)
                        errorEnabled = false;
                    // Stores the effective consent back into the record so the rewrite persists
                    // it.
                    if (raw.ErrorReportingEnabled != errorEnabled)
                    {
                        raw = raw with { ErrorReportingEnabled = errorEnabled };
                        changed = true;
                    }
                    // Telemetry and analytics are switched off only once the launcher diagnostics
                    // context exists; otherwise only the record changes.
                    if (DiagnosticsConsentHandoff.LauncherContextInitialized && !errorEnabled)
                    {
                        Telemetry.SetEnabled(false);
                        ProductAnalytics.SetEnabled(false);
                    }
                    if (!envPublished)
                    {
                        DiagLog.Fail("SETTINGS", "diagnostics-consent",
                            "could not publish loaded consent; diagnostics remain OFF", null);
                    }

                    if (expectedError.FromPreviousFile)
                    {
                        Telemetry.CaptureNotice(
                            "Launcher settings were unreadable and were recovered from the previous saved copy; " +
                            "without it the device id, server URL and folder list would have been replaced by defaults.",
                            "launcher.settings",
                            ["settings-recovered-from-previous"]);
                    }

                    // Inspects the raw JSON because a missing RootEstablished key is
                    // indistinguishable from false after deserialization.
                    var migratedJson = MigrateLegacyFolderRootFlags(json, raw.Folders);
                    if (migratedJson != null)
                    {
                        raw = raw with { Folders = migratedJson };
                        changed = true;
                        DiagLog.Ok("SETTINGS", "marked legacy configured folders as previously established");
                    }

                    // Drops folders whose cached resting state says they are no longer shared,
                    // together with their resting-state entries.
                    var pruned = PruneNoLongerSharedFolders(raw.Folders, raw.FolderRestingStates);
                    if (pruned.PrunedCount > 0)
                    {
                        raw = raw with
                        {
                            Folders = pruned.Folders,
                            FolderRestingStates = pruned.RestingStates,
                        };
                        changed = true;
                        DiagLog.Warn("SETTINGS", $"removed {pruned.PrunedCount} folder(s) previously confirmed as no longer shared");
                    }

                    // Removal intents recorded in the intent store are applied before anything
                    // else uses the folder list.
                    var durablePruned = PrunePendingFolderRemovals(
                        raw,
                        _folderRemovalIntentStore.Load());
                    if (durablePruned.PrunedFolders > 0 || durablePruned.PrunedRestingStates > 0)
                    {
                        raw = durablePruned.Settings;
                        changed = true;
                        DiagLog.Warn("SETTINGS",
                            $"removed {durablePruned.PrunedFolders} folder mapping(s) and " +
                            $"{durablePruned.PrunedRestingStates} resting-state entry/entries with durable removal intents before startup migration");
                    }

                    // A placeholder device id is swapped for a new GUID in "N" form (32 hex
                    // digits, no dashes); a blank id is left blank.
                    if (!string.IsNullOrWhiteSpace(raw.DeviceId) && AuthTokenService.IsPlaceholderDeviceId(raw.DeviceId))
                    {
                        raw = raw with { DeviceId = Guid.NewGuid().ToString("N") };
                        changed = true;
                        DiagLog.Warn("SETTINGS", "regenerated stale demo-device-id placeholder into a fresh device id");
                    }

                    var migratedToken = false;
                    // After a deliberate sign-out the stored credential is cleared and never
                    // attached; a failed clear is only logged and the in-memory token is still
                    // blanked.
                    if (raw.SignedOutDeliberately)
                    {
                        if (!_secureTokenStore.ClearToken())
                            DiagLog.Warn("TOKEN", "signed-out token cleanup remains pending; the stored credential will not be reattached");
                        raw = raw with { Token = string.Empty };
                    }
                    else
                    {
                        (raw, migratedToken) = AttachSecureToken(raw);
                    }
                    Raw = raw;
                    Current = ToSnapshot(raw);
                    if (changed || migratedToken)
                    {
                        var normalizedToken = AuthTokenService.NormalizeApiToken(raw.Token);
                        // The sanitized write blanks the token on disk, so it runs only when there
                        // is no token or the token is confirmed in the store; otherwise the file
                        // keeps the only durable copy.
                        if (string.IsNullOrWhiteSpace(normalizedToken) ||
                            string.Equals(_lastConfirmedProtectedToken, normalizedToken, StringComparison.Ordinal))
                            await WriteSanitizedSettingsAsync(raw).ConfigureAwait(false);
                        else
                            DiagLog.Warn("SETTINGS", "settings migration deferred because the legacy token could not be protected");
                    }
                    Changed?.Invoke(this, Current);
                }
            }
        }
        catch (Exception e)
        {
            DiagLog.Fail("SETTINGS", "LoadAsync", "corrupt/inaccessible file -> keeping last snapshot", e);
            // Do NOT rewrite the file on corruption: log and keep the last snapshot.
        }
    }

    /// <summary>
    /// Returns Raw null when neither file deserializes; FromPreviousFile is true only when the
    /// backup supplied Raw.
    /// </summary>
    private async Task<(string Json, LauncherSettings? Raw, bool LiveErrorReportingEnabled, bool FromPreviousFile)>
        ReadSettingsWithFallbackAsync()
    {
        // Only JsonException is caught for the live file, so an I/O error here reaches LoadAsync's
        // catch without trying the backup.
        var json = await File.ReadAllTextAsync(_settingsPath).ConfigureAwait(false);
        // Consent is read from the raw text before deserialization, so it is available even if the
        // live file cannot be deserialized.
        var liveErrorReportingEnabled = StartupPrivacyPreference.ReadErrorReportingEnabledFromJson(json);
        LauncherSettings? raw;
        try
        {
            // A JSON "null" document deserializes to null and also falls through to the backup.
            raw = JsonSerializer.Deserialize<LauncherSettings>(json, ReadOptions);
            if (raw != null)
                return (json, raw, liveErrorReportingEnabled, false);
        }
        catch (JsonException)
        {
            // An unreadable live file falls back to the copy kept on the previous save.
        }

        var previousPath = _settingsPath + PreviousSuffix;
        // With no backup, the live text is still returned but Raw is null, so LoadAsync applies
        // nothing.
        if (!File.Exists(previousPath))
            return (json, null, liveErrorReportingEnabled, false);

        try
        {
            var previousJson = await File.ReadAllTextAsync(previousPath).ConfigureAwait(false);
            var previous = JsonSerializer.Deserialize<LauncherSettings>(previousJson, ReadOptions);
            if (previous == null)
                return (json, null, liveErrorReportingEnabled, false);
            DiagLog.Ok("SETTINGS", "live settings unreadable -> recovered the previous saved copy");
            // The backup's text is returned so the folder migration inspects the same document
            // that produced Raw.
            return (previousJson, previous, liveErrorReportingEnabled, true);
        }
        catch (Exception e)
        {
            DiagLog.Fail("SETTINGS", "LoadAsync", "previous settings copy is unusable too", e);
            return (json, null, liveErrorReportingEnabled, false);
        }
    }

    /// <summary>
    /// Pairs the JSON Folders array with the deserialized list by index and marks each object
    /// lacking a RootEstablished key as established; returns null when nothing changed. Example:
    /// [{"LocalPath":"a"},{"LocalPath":"b","RootEstablished":false}] marks only the first entry and
    /// returns the updated list.
    /// </summary>
    internal static List<FolderEntry>? MigrateLegacyFolderRootFlags(string json, IReadOnlyList<FolderEntry>? folders)
    {
        if (folders is not { Count: > 0 })
            return null;
        using var document = JsonDocument.Parse(json);
        JsonElement folderArray = default;
        var hasFolderArray = false;
        // Only the first property named "Folders" in any casing is used; if its value is not an
        // array, no migration happens.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!property.Name.Equals("Folders", StringComparison.OrdinalIgnoreCase))
                continue;
            folderArray = property.Value;
            hasFolderArray = folderArray.ValueKind == JsonValueKind.Array;
            break;
        }
        if (!hasFolderArray)
            return null;

        var updated = folders.ToList();
        var changed = false;
        var index = 0;
        foreach (var element in folderArray.EnumerateArray())
        {
            // Elements beyond the deserialized list are ignored so the index never runs past it.
            if (index >= updated.Count)
                break;
            // Non-object elements are left alone but still advance the index, keeping JSON
            // elements aligned with list entries.
            if (element.ValueKind == JsonValueKind.Object &&
                !element.EnumerateObject().Any(property =>
                    property.Name.Equals("RootEstablished", StringComparison.OrdinalIgnoreCase)))
            {
                updated[index] = updated[index] with { RootEstablished = true };
                changed = true;
            }
            index++;
        }
        return changed ? updated : null;
    }

    /// <summary>
    /// Collects trimmed ids whose state is exactly "no-longer-shared" and removes matching folders
    /// and resting states. PrunedCount counts folders only. Example: folders A and B, states A and
    /// C both no-longer-shared: B remains, both states go, count is 1.
    /// </summary>
    internal static (List<FolderEntry>? Folders, List<FolderRestingStateCacheEntry>? RestingStates, int PrunedCount) PruneNoLongerSharedFolders(
        IReadOnlyList<FolderEntry>? folders,
        IReadOnlyList<FolderRestingStateCacheEntry>? restingStates)
    {
        // Returns copies rather than the inputs even when nothing is pruned; null inputs stay
        // null.
        if (folders is not { Count: > 0 } || restingStates is not { Count: > 0 })
            return (folders?.ToList(), restingStates?.ToList(), 0);

        var goneIds = restingStates
            .Where(entry => string.Equals(entry.State, "no-longer-shared", StringComparison.Ordinal))
            .Select(entry => (entry.FolderId ?? string.Empty).Trim())
            .Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        if (goneIds.Count == 0)
            return (folders.ToList(), restingStates.ToList(), 0);

        var updatedFolders = folders.Where(folder => !goneIds.Contains((folder.FolderId ?? string.Empty).Trim())).ToList();
        var prunedFolderCount = folders.Count - updatedFolders.Count;
        // If no folder matched, resting states naming gone ids are kept too, and the count of 0
        // tells LoadAsync nothing changed.
        if (prunedFolderCount == 0)
            return (folders.ToList(), restingStates.ToList(), 0);

        var updatedRestingStates = restingStates.Where(entry => !goneIds.Contains((entry.FolderId ?? string.Empty).Trim())).ToList();
        return (updatedFolders, updatedRestingStates, prunedFolderCount);
    }

    /// <summary>
    /// Removes folders and resting states whose trimmed id is pending, and clears the primary
    /// FolderPath and FolderId when that id is pending. The primary counts as one extra folder.
    /// Example: pending {"x"}, Folders [x, y], FolderId "x", one state for x gives Folders [y],
    /// FolderId null, counts (2, 1).
    /// </summary>
    internal static (LauncherSettings Settings, int PrunedFolders, int PrunedRestingStates) PrunePendingFolderRemovals(
        LauncherSettings settings,
        IReadOnlyCollection<string> pendingFolderIds)
    {
        var pending = pendingFolderIds
            .Select(folderId => (folderId ?? string.Empty).Trim())
            .Where(folderId => folderId.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // Blank and whitespace-only ids are dropped, so an all-blank intent list changes nothing.
        if (pending.Count == 0)
            return (settings, 0, 0);

        var folders = settings.Folders?
            .Where(folder => !pending.Contains((folder.FolderId ?? string.Empty).Trim()))
            .ToList();
        // A null folder list counts as zero entries on both sides, so it never reports removals.
        var prunedFolders = (settings.Folders?.Count ?? 0) - (folders?.Count ?? 0);
        var removedPrimary = pending.Contains((settings.FolderId ?? string.Empty).Trim());
        var restingStates = settings.FolderRestingStates?
            .Where(state => !pending.Contains((state.FolderId ?? string.Empty).Trim()))
            .ToList();
        var prunedRestingStates = (settings.FolderRestingStates?.Count ?? 0) - (restingStates?.Count ?? 0);
        // The original record instance is returned when nothing matched, letting callers skip a
        // write.
        if (prunedFolders == 0 && !removedPrimary && prunedRestingStates == 0)
            return (settings, 0, 0);

        return (
            settings with
            {
                Folders = folders,
                FolderPath = removedPrimary ? null : settings.FolderPath,
                FolderId = removedPrimary ? null : settings.FolderId,
                FolderRestingStates = restingStates,
            },
            prunedFolders + (removedPrimary ? 1 : 0),
            prunedRestingStates);
    }

    /// <summary>
    /// Waits for the queued write but discards its success flag; callers needing the result use
    /// TrySaveRawAsync.
    /// </summary>
    public async Task SaveRawAsync(LauncherSettings record) =>
        await EnqueueWriteAsync(() => SaveRawCoreAsync(record)).ConfigureAwait(false);

    internal Task<bool> TrySaveRawAsync(LauncherSettings record) =>
        EnqueueWriteAsync(() => SaveRawCoreAsync(record));

    public void EnsureReady(string purpose)
    {
        if (Raw is null)
            throw new InvalidOperationException($"{purpose}: launcher settings are not loaded yet.");
    }

    /// <summary>
    /// Returns false without writing when nothing has been loaded or saved yet; otherwise blocks
    /// until the queued write finishes.
    /// </summary>
    public bool Save()
    {
        if (Raw is not { } raw)
            return false;
        // Run off the caller's context so a UI-thread caller cannot deadlock on the write queue.
        return Task.Run(() => TrySaveRawAsync(raw)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// On non-Windows systems the file is then limited to owner read and write; a failure there
    /// returns false even though the settings were already saved.
    /// </summary>
    public bool SaveAndProtect()
    {
        if (!Save())
            return false;
        if (!OperatingSystem.IsWindows() && File.Exists(_settingsPath))
        {
            try
            {
                File.SetUnixFileMode(_settingsPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Warn("SETTINGS", $"could not restrict the settings file: {ex.GetType().Name}");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// isCurrent is checked before and after the reload so a stale caller gets false. Missing
    /// account facts match anything; user ids compare trimmed and case-insensitively, device ids
    /// exactly. Example: facts " Alice " matches a loaded "alice".
    /// </summary>
    public async Task<bool> LoadIntoAsync(LauncherSettingsAccountFacts facts, Func<bool> isCurrent)
    {
        if (!isCurrent())
            return false;
        await LoadAsync().ConfigureAwait(false);
        if (!isCurrent() || Raw is not { } loaded)
            return false;
        // A facts value that is unknown does not constrain the reload.
        bool userMatches = string.IsNullOrWhiteSpace(facts.UserId)
            || string.Equals(loaded.UserId?.Trim(), facts.UserId.Trim(), StringComparison.OrdinalIgnoreCase);
        bool deviceMatches = string.IsNullOrWhiteSpace(facts.DeviceId)
            || string.Equals(loaded.DeviceId, facts.DeviceId, StringComparison.Ordinal);
        return userMatches && deviceMatches;
    }

    /// <summary>
    /// canWrite is consulted twice inside SaveRawCoreAsync: before token work and again just before
    /// the file write.
    /// </summary>
    public Task<bool> SaveRecordGatedAsync(LauncherSettings record, Func<bool> canWrite) =>
        EnqueueWriteAsync(() => SaveRawCoreAsync(record, canWrite: canWrite));

    /// <summary>
    /// Runs as a queued write so it sees Raw after all earlier writes. The preference is built from
    /// the operation's relay, account and device and kept only if it matches the persisted scope.
    /// It is then saved only while the operation is current and Raw is still the same instance.
    /// </summary>
    internal Task<bool> TryRememberClipboardHistoryDeletionAsync(
        TransferOperationContext context,
        Func<bool> isOperationCurrent) =>
        EnqueueWriteAsync(() =>
        {
            // A deliberate sign-out or no loaded settings means there is no account to remember
            // the preference for.
            if (!isOperationCurrent() || Raw is not { SignedOutDeliberately: false } current)
                return Task.FromResult(false);

            var allowed = new ClipboardHistoryDeletePreference(
                context.OwnerRelay ?? string.Empty,
                context.OwnerAccountId ?? string.Empty,
                context.DeviceId);
            // Check the preference against the account/device persisted in settings.
            var persistedContext = new TransferOperationContext(
                current.ServerUrl,
                current.UserId,
                current.DeviceId,
                0);
            // A preference outside the persisted server, user and device is dropped without
            // writing.
            if (!ClipboardHistoryDeletion.MatchesScope(allowed, persistedContext))
                return Task.FromResult(false);

            var updated = current with
            {
                ClipboardHistoryDeletePreference = allowed,
            };
            // The preference flag stops SaveRawCoreAsync from replacing the new preference with
            // one derived from the current record.
            return SaveRawCoreAsync(updated, updateClipboardDeletePreference: true,
                canWrite: () => isOperationCurrent() && ReferenceEquals(Raw, current));
        });

    /// <summary>
    /// Waits only for writes queued before this call; a failed write still completes the drain, and
    /// writes queued afterwards are not awaited.
    /// </summary>
    public Task DrainWritesAsync()
    {
        lock (_writeQueueGate)
        {
            return AwaitWriteTailAsync(_writeTail);
        }
    }

    /// <summary>Pause future settings writes once custody is confirmed,
    /// then observe already-admitted settings writes.</summary>
    internal async Task<bool> QuiesceForCustodyAsync(CancellationToken cancellationToken)
    {
        Task<bool> tail;
        lock (_writeQueueGate)
        {
            // Set under the same lock EnqueueWriteAsync checks, so no write is admitted
            // afterwards; nothing in this class sets it back to false, so every later enqueue
            // returns false.
            _custodyWritesPaused = true;
            tail = _writeTail;
        }
        try
        {
            // Returns the last admitted write's result; cancellation or a fault reports false.
            return await tail.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    private readonly object _writeQueueGate = new();
    /// <summary>
    /// Tail of the write chain; each new write awaits it, and it starts completed with true so the
    /// first write runs at once.
    /// </summary>
    private Task<bool> _writeTail = Task.FromResult(true);
    private bool _custodyWritesPaused;

    /// <summary>
    /// Chains each write after the current tail under the lock. The store's backend generation is
    /// captured at enqueue; if it differs when the write's turn comes, the write is skipped with
    /// false. Example: generation 3 at enqueue and 4 at run means no write.
    /// </summary>
    private Task<bool> EnqueueWriteAsync(Func<Task<bool>> write)
    {
        long generation;
        lock (_writeQueueGate)
        {
            if (_custodyWritesPaused)
                return Task.FromResult(false);
            generation = _secureTokenStore.BackendGeneration;
            var queued = RunQueuedWriteAsync(_writeTail, () =>
                generation == _secureTokenStore.BackendGeneration
                    ? write()
                    : Task.FromResult(false));
            _writeTail = queued;
            return queued;
        }
    }

    /// <summary>
    /// Awaits the previous write only for ordering; its result and any fault are ignored.
    /// </summary>
    private static async Task<bool> RunQueuedWriteAsync(
        Task<bool> previous, Func<Task<bool>> write)
    {
        try
        {
            await previous.ConfigureAwait(false);
        }
        catch
        {
            // A failed write must not strand later writes behind a fault task.
        }
        return await write().ConfigureAwait(false);
    }

    private static async Task AwaitWriteTailAsync(Task<bool> tail)
    {
        try
        {
            await tail.ConfigureAwait(false);
        }
        catch
        {
            // Logout drain waits for finished work, not an already-handled failure.
        }
    }

    /// <summary>
    /// Runs within the semaphore: optional canWrite gate, clipboard preference carry-over, token
    /// store transition, sanitized atomic write, then Raw, Current and Changed. Returns false on
    /// refusal or any failure, and Raw is then left unchanged.
    /// </summary>
    private async Task<bool> SaveRawCoreAsync(
        LauncherSettings record,
        bool updateClipboardDeletePreference = false,
        Func<bool>? canWrite = null)
    {
        // The semaphore is static, so writes from all instances in the process, including
        // load-time sanitized writes, reach the file one at a time.
        await WriteSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (canWrite?.Invoke() == false)
                return false;
            // Unless the caller is setting the preference, the current preference is carried over
            // through ForContext for the record's server, user and device; with nothing loaded the
            // record's own value stays.
            if (!updateClipboardDeletePreference && Raw is { } currentRaw)
            {
                record = record with
                {
                    ClipboardHistoryDeletePreference = ClipboardHistoryDeletion.ForContext(
                        currentRaw.ClipboardHistoryDeletePreference,
                        new TransferOperationContext(
                            record.ServerUrl,
                            record.UserId,
                            record.DeviceId,
                            0)),
                };
            }

            var dir = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var previousToken = AuthTokenService.NormalizeApiToken(Raw?.Token);
            var requestedToken = AuthTokenService.NormalizeApiToken(record.Token);
            // Makes the secure store match the requested token before the file loses its token.
            var protectedTokenPersisted = PersistTokenTransition(
                previousToken, requestedToken, record.SignedOutDeliberately);
            if (!protectedTokenPersisted && !record.SignedOutDeliberately)
            {
                // A protected write that cannot be confirmed must never be followed
                // by removing the only legacy credential. The in-memory sign-in can
                // remain usable, while the previous durable session stays recoverable.
                DiagLog.Warn("TOKEN", "protected token persistence failed; settings save refused so the previous session remains recoverable");
                return false;
            }
            else if (!protectedTokenPersisted)
            {
                DiagLog.Warn("TOKEN", "sign-out persisted with protected token cleanup pending; the stored credential will not be reattached");
            }
            // The token never reaches the file; Raw keeps it in memory below.
            var sanitized = record with { Token = string.Empty };

            var json = JsonSerializer.Serialize(sanitized, WriteOptions);
            // Checked again right before the file write, after token-store work that is not undone
            // if this returns false.
            if (canWrite?.Invoke() == false)
                return false;
            _atomicWrite(_settingsPath, json,
                Volatile.Read(ref _preserveRecoveryCopy) != 0);
            // Reset after a completed write so later saves resume backing up the file they
            // replace.
            Interlocked.Exchange(ref _preserveRecoveryCopy, 0);
            // Raw keeps the normalized token so later writes compare against the same form.
            var stored = record with { Token = AuthTokenService.NormalizeApiToken(record.Token) };
            Raw = stored;
            Current = ToSnapshot(stored);
            try
            {
                // Observer failures are logged and swallowed so a persisted save still reports
                // true.
                Changed?.Invoke(this, Current);
            }
            catch (Exception e)
            {
                DiagLog.Fail("SETTINGS", "Changed", "observer failed after settings were persisted", e);
            }
            return true;
        }
        catch (Exception e)
        {
            DiagLog.Fail("SETTINGS", "SaveRawAsync", "write failed -> settings not persisted", e);
            return false;
        }
        finally
        {
            WriteSemaphore.Release();
        }
    }

    /// <summary>
    /// Maps snapshot fields onto the loaded record, or onto a default record when nothing is
    /// loaded. Folders are rebuilt from paths, reusing an entry with the exact same LocalPath. An
    /// empty path list keeps the existing folders. Example: paths ["/a","/c"] with existing /a and
    /// /b give [existing /a, new /c].
    /// </summary>
    public Task SaveAsync(LauncherSettingsSnapshot snapshot)
    {
        var raw = Raw ?? new LauncherSettings(
            string.Empty, string.Empty, 3, string.Empty, false, string.Empty,
            null, null, null, null, null, false, null, null, false, null, false, false, true,
            null, null, null, 0L, null, true, null, null, false, null, null, null, 0L);
        var updated = raw with
        {
            ServerUrl = snapshot.ServerUrl,
            DeviceId = snapshot.DeviceId,
            DeviceName = snapshot.DeviceName,
            UserId = snapshot.UserId,
            EnableClipboardSync = snapshot.ClipboardSyncEnabled,
            RemoteAccessEnabled = snapshot.RemoteAccessEnabled,
            ErrorReportingEnabled = snapshot.ErrorReportingEnabled,
            // Snapshot path rebuilds folders from paths, keeping the existing entry for a known path.
            Folders = snapshot.FolderPaths.Count > 0
                ? [.. snapshot.FolderPaths.Select(p => raw.Folders?.FirstOrDefault(
                    f => string.Equals(f.LocalPath, p, StringComparison.Ordinal)) ?? new FolderEntry(
                    p,
                    Guid.NewGuid().ToString("N"),
                    Path.GetFileName(p),
                    "",
                    false,
                    false,
                    false,
                    false,
                    false,
                    FolderAccessRemovalReason.None,
                    false))]
                : raw.Folders,
        };
        // Token, sign-out state and other fields not in the snapshot pass through from the base
        // record unchanged.
        return SaveRawAsync(updated);
    }

    /// <summary>
    /// Returns the record with the token to keep in memory and whether a legacy file token was just
    /// stored securely, which tells LoadAsync to write a token-free file.
    /// </summary>
    private (LauncherSettings Settings, bool SaveSanitizedDuringLoad) AttachSecureToken(LauncherSettings raw)
    {
        var secureRead = _secureTokenStore.ReadTokenState();
        // A non-blank stored token wins over any token in the file and is recorded as confirmed.
        if (secureRead.State == SecureStoreState.Found)
        {
            var secureToken = AuthTokenService.NormalizeApiToken(secureRead.Value);
            if (!string.IsNullOrWhiteSpace(secureToken))
            {
                _lastConfirmedProtectedToken = secureToken;
                _lastConfirmedProtectedTokenGeneration = _secureTokenStore.BackendGeneration;
                return (raw with { Token = secureToken }, false);
            }

            // A stored token that normalizes to blank is cleared, and the method falls through to
            // migrating the file's token.
            if (_secureTokenStore.ClearToken())
                _lastConfirmedProtectedToken = null;
            DiagLog.Warn("TOKEN", "cleared placeholder secure token");
        }
        else if (secureRead.IsFailure)
        {
            DiagLog.Warn("TOKEN", secureRead.State == SecureStoreState.Corrupt
                ? "protected token is corrupt; preserving custody and deferring legacy migration"
                : "protected token store is unavailable; preserving custody and deferring legacy migration");
            return (raw, false);
        }

        var legacyToken = AuthTokenService.NormalizeApiToken(raw.Token);
        if (string.IsNullOrWhiteSpace(legacyToken))
            return (raw, false);

        // Once the store accepts the file's token it becomes the confirmed token, so LoadAsync's
        // write may drop it from the file.
        if (_secureTokenStore.WriteToken(legacyToken))
        {
            _lastConfirmedProtectedToken = legacyToken;
            _lastConfirmedProtectedTokenGeneration = _secureTokenStore.BackendGeneration;
            return (raw with { Token = legacyToken }, true);
        }

        DiagLog.Warn("TOKEN", "secure token migration failed; legacy settings token remains until next successful save");
        // The file token stays in memory; as it is not confirmed, LoadAsync defers any sanitized
        // write.
        return (raw with { Token = legacyToken }, false);
    }

    /// <summary>
    /// Returns true when the store matches the requested token: cleared for an empty request, or
    /// holding the token. SaveRawCoreAsync uses this to decide whether the token-free file may be
    /// written.
    /// </summary>
    private bool PersistTokenTransition(string? previousToken, string? requestedToken, bool requireClear)
    {
        // An empty request normally means clearing the stored token, unless the case below
        // applies.
        if (string.IsNullOrWhiteSpace(requestedToken))
        {
            var currentRead = _secureTokenStore.ReadTokenState();
            // A failed secure read plus an empty in-memory settings token is
            // not yet proof that no durable credential exists. Preserve
            // it rather than turning a recoverable settings write into logout.
            if (!requireClear && string.IsNullOrWhiteSpace(previousToken) && currentRead.IsFailure)
                return true;
            // Only a confirmed clear forgets the confirmed token.
            var cleared = _secureTokenStore.ClearToken();
            if (cleared) _lastConfirmedProtectedToken = null;
            return cleared;
        }

        var normalizedToken = requestedToken.Trim();
        var generation = _secureTokenStore.BackendGeneration;
        // Skips the write only when the same token was confirmed under the current generation, is
        // still bound, and the generation did not move during that check.
        if (_lastConfirmedProtectedTokenGeneration == generation &&
            string.Equals(_lastConfirmedProtectedToken, normalizedToken, StringComparison.Ordinal) &&
            // Revalidate that the confirmed token is still bound rather than
            // treating historical memory as durable proof.
            MacOwnKeyCustody.ConfirmedTokenStillBound(_secureTokenStore, normalizedToken) &&
            // If the store changed while proving it, fall through and perform the write.
            _secureTokenStore.BackendGeneration == generation)
        {
            return true;
        }

        // A successful write records the token together with the generation read before writing.
        if (!_secureTokenStore.WriteToken(normalizedToken))
            return false;
        _lastConfirmedProtectedToken = normalizedToken;
        _lastConfirmedProtectedTokenGeneration = generation;
        return true;
    }

    /// <summary>
    /// Writes the token-free settings through the write queue. Used for load-time migration.
    /// </summary>
    private async Task WriteSanitizedSettingsAsync(LauncherSettings raw) =>
        await EnqueueWriteAsync(() => WriteSanitizedSettingsCoreAsync(raw)).ConfigureAwait(false);

    /// <summary>
    /// Used only for load-time rewrites. It checks no canWrite, leaves the token store, Raw and
    /// Changed alone, and lets exceptions reach LoadAsync's catch.
    /// </summary>
    private async Task<bool> WriteSanitizedSettingsCoreAsync(LauncherSettings raw)
    {
        await WriteSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            var sanitized = raw with { Token = string.Empty };
            var json = JsonSerializer.Serialize(sanitized, WriteOptions);
            // Honors the preserve flag so a recovery rewrite does not overwrite the backup it came
            // from.
            _atomicWrite(_settingsPath, json,
                Volatile.Read(ref _preserveRecoveryCopy) != 0);
            Interlocked.Exchange(ref _preserveRecoveryCopy, 0);
            return true;
        }
        finally
        {
            WriteSemaphore.Release();
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file in the same directory, copies the current file to
    /// ".previous" unless it must be preserved, then moves the temp file over the target. Example:
    /// launcher-settings.json is staged as launcher-settings.json.tmp- followed by 32 hex digits.
    /// </summary>
    private static void AtomicWriteAllText(string path, string content, bool preservePreviousCopy)
    {
        var directory = Path.GetDirectoryName(path)!;
        var temp = Path.Combine(
            directory, $"{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllText(temp, content);
            // Back up the file being replaced, unless the backup is the
            // recovered copy that must be preserved.
            if (!preservePreviousCopy && File.Exists(path))
                File.Copy(path, path + PreviousSuffix, overwrite: true);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Temp cleanup is best-effort; the original exception is rethrown for the caller to
            // log.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    // ---- snapshot/raw mapping -------------------------------------------

    private static LauncherSettingsSnapshot ToSnapshot(LauncherSettings raw) => new(
        ServerUrl: raw.ServerUrl ?? string.Empty,
        DeviceId: raw.DeviceId ?? string.Empty,
        DeviceName: raw.DeviceName,
        UserId: raw.UserId,
        ClipboardSyncEnabled: raw.EnableClipboardSync,
        FolderPaths: [.. raw.Folders?.Select(f => f.LocalPath) ?? []],
        RemoteAccessEnabled: raw.RemoteAccessEnabled,
        ErrorReportingEnabled: raw.ErrorReportingEnabled
    );

}
