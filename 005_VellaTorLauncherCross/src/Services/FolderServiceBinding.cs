/*
 * Binds a local folder root to a folder id by writing the id into a marker file inside a hidden
 * service directory, and refuses when the root, the path or the existing marker fails a check.
 * When the marker held a different id, or an unbound root carries retained state and reset is
 * allowed, the state paths are moved aside into a per-transaction backup directory before the new
 * id is written. Prepare and PrepareDetailed run Begin and then Commit; a caller of Begin must
 * call Commit before Dispose, since disposing an uncommitted transaction moves the backups back
 * and sets the new marker aside. Commit and Dispose both require the marker to still match the
 * bytes and write time captured after writing, and otherwise keep everything in place for
 * recovery. Record writes only a missing or equal marker, and a small lookup class turns refusal
 * reasons into toast keys and log text.
 */
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal static class FolderServiceBindingRefusalText
{
    /// <summary>
    /// BindingUnreadable and LinkedState share one key. Every reason not listed, including None,
    /// EmptyRoot and EmptyFolderId, falls to the generic key, so this switch never yields null.
    /// </summary>
    public static string? ToastKey(FolderServiceBindingRefusal reason) => reason switch
    {
        FolderServiceBindingRefusal.Symlink => "Main_FolderBindRefused_Symlink",
        FolderServiceBindingRefusal.MissingDirectory => "Main_FolderBindRefused_Missing",
        FolderServiceBindingRefusal.Dataless => "Main_FolderBindRefused_Dataless",
        FolderServiceBindingRefusal.ForeignAccount => "Main_FolderBindRefused_Foreign",
        FolderServiceBindingRefusal.BindingUnreadable or FolderServiceBindingRefusal.LinkedState => "Main_FolderBindRefused_Unreadable",
        FolderServiceBindingRefusal.WriteFailed => "Main_FolderBindRefused_WriteFailed",
        _ => "Main_FolderBindRefused_Generic"
    };

    /// <summary>
    /// Classifies the path through FolderSessionPathSafety and maps the result with
    /// UnsafePathToastKey, so null means the path raised no refusal.
    /// </summary>
    public static string? AddFolderPathRefusalKey(string localPath) =>
        UnsafePathToastKey(FolderSessionPathSafety.ClassifyFolderSessionPath(localPath));

    public static string BindRefusalLogReason(string localPath, string folderId, FolderServiceBindingRefusal reason) =>
        $"could not safely bind retained path '{localPath}' to folder {folderId} (reason={reason})";

    public static string UnsafePathLogReason(string toastKey) => $"unsafe local folder path refusal={toastKey}";

    /// <summary>
    /// None maps to null so callers can test for "no refusal". Symlink keeps its own key, and any
    /// other path refusal is routed through ToastKey(None), which gives the generic key.
    /// </summary>
    public static string? UnsafePathToastKey(FolderSessionPathRefusal refusal) => refusal switch
    {
        FolderSessionPathRefusal.None => null,
        FolderSessionPathRefusal.Symlink => ToastKey(FolderServiceBindingRefusal.Symlink),
        _ => ToastKey(FolderServiceBindingRefusal.None)
    };
}

internal static class FolderServiceBinding
{
    private const string ServiceDirectoryName = ".vellator";
    private const string BindingFileName = "folder-id";
    /// <summary>
    /// These names, and StateFiles below, are relative to the service directory. HasServiceState
    /// checks these lists and EnumerateResetPaths moves them; the marker file is in neither and is
    /// added to the move list separately by Begin.
    /// </summary>
    private static readonly string[] StateDirectories = ["state", "queue", "objects", "downloads", "signatures"];
    private static readonly string[] StateFiles =
    [
        "agent-queue.db",
        "agent-queue.db-shm",
        "agent-queue.db-wal",
        "auth-session.json",
        "fullscan.request"
    ];
    // The owned mirror's own SQLite database + WAL/SHM lives at the folder root (hidden dotfiles),
    // like every other VellaTor state file. Reset on reassign so Folder Agent rebuilds rather than
    // trusting a database from a different folder identity.
    private static readonly string[] RootStateFiles =
    [
        ".vellator-state.db",
        ".vellator-state.db-shm",
        ".vellator-state.db-wal"
    ];

    /// <summary>
    /// Begins and commits in one step. If Commit finds the binding changed since it was written,
    /// its IOException is not caught here and reaches the caller, with backups kept for recovery.
    /// <paramref name="ownershipComplete"/> (the folder list proved the folder is this account's) and
    /// <paramref name="allowPairedCoreCredential"/> (the path is rebound to the replacement of a folder
    /// this device already held) both let retained state of an unknown binding be reset and adopted;
    /// a binding to one of <paramref name="parkedFolderIds"/> is refused as another account's.
    /// </summary>
    public static FolderServiceBindingResult Prepare(
        string folderRoot,
        string folderId,
        bool ownershipComplete = false,
        IReadOnlySet<string>? parkedFolderIds = null,
        bool allowPairedCoreCredential = false)
        => PrepareDetailed(folderRoot, folderId, ownershipComplete || allowPairedCoreCredential, parkedFolderIds).Result;

    /// <summary>
    /// Prepare passes ownershipComplete or allowPairedCoreCredential in as resetUnknownState. The
    /// transaction is disposed on leaving, and after a successful Commit that disposal leaves
    /// everything in place.
    /// </summary>
    public static (FolderServiceBindingResult Result, FolderServiceBindingRefusal Refusal) PrepareDetailed(
        string folderRoot,
        string folderId,
        bool resetUnknownState,
        IReadOnlySet<string>? previousAccountFolderIds = null)
    {
        using var transaction = Begin(folderRoot, folderId, resetUnknownState, FolderSessionPathSafety.IsMaterializationPending, previousAccountFolderIds);
        if (transaction.Result == FolderServiceBindingResult.Refused)
        {
            return (transaction.Result, transaction.Refusal);
        }

        // If the marker no longer matches what Begin wrote, Commit marks the transaction preserved
        // and throws. The using disposal then returns at once, so the moved state stays in the
        // backup directory.
        transaction.Commit();
        return (transaction.Result, FolderServiceBindingRefusal.None);
    }

    /// <summary>A new folder's binding treats retained state of an unknown binding as unknown and resets it.</summary>
    public static FolderServiceBindingTransaction Begin(string folderRoot, string folderId, bool isNewFolder)
        => Begin(folderRoot, folderId, isNewFolder, FolderSessionPathSafety.IsMaterializationPending);

    /// <summary>
    /// Checks run in a fixed order, and the first failure decides the refusal reason. The trimmed
    /// root and id are used throughout, and the trimmed id is the marker text written. Every
    /// refusal is logged through Refuse, except a not-ready transaction that comes back from
    /// Create.
    /// </summary>
    internal static FolderServiceBindingTransaction Begin(
        string folderRoot,
        string folderId,
        bool resetUnknownState,
        Func<string, bool> isMaterializationPending,
        IReadOnlySet<string>? previousAccountFolderIds = null)
    {
        var normalizedFolderRoot = (folderRoot ?? string.Empty).Trim();
        var normalizedFolderId = (folderId ?? string.Empty).Trim();
        if (normalizedFolderRoot.Length == 0)
        {
            return Refuse(FolderServiceBindingRefusal.EmptyRoot, folderRoot, folderId);
        }

        // A true result from TryRequestMaterialization on the marker path refuses the binding as
        // Dataless. This runs before the folder id and the root itself are checked.
        if (FolderSessionPathSafety.TryRequestMaterialization(Path.Combine(normalizedFolderRoot, ServiceDirectoryName, BindingFileName)))
        {
            return Refuse(FolderServiceBindingRefusal.Dataless, normalizedFolderRoot, normalizedFolderId);
        }

        if (normalizedFolderId.Length == 0)
        {
            return Refuse(FolderServiceBindingRefusal.EmptyFolderId, normalizedFolderRoot, normalizedFolderId);
        }

        // Any unsafe root is reported as Symlink, whatever IsSafeFolderSessionPath found.
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(normalizedFolderRoot))
        {
            return Refuse(FolderServiceBindingRefusal.Symlink, normalizedFolderRoot, normalizedFolderId);
        }

        if (!Directory.Exists(normalizedFolderRoot))
        {
            return Refuse(FolderServiceBindingRefusal.MissingDirectory, normalizedFolderRoot, normalizedFolderId);
        }

        var serviceRoot = Path.Combine(normalizedFolderRoot, ServiceDirectoryName);
        var bindingPath = Path.Combine(serviceRoot, BindingFileName);
        // The public Begin passes FolderSessionPathSafety.IsMaterializationPending, and this
        // parameter lets another check be supplied. When it reports pending, a read of the marker
        // is still attempted and its result discarded before the Dataless refusal.
        if (isMaterializationPending(bindingPath))
        {
            FolderSessionPathSafety.TryReadTextFile(bindingPath, out _);
            return Refuse(FolderServiceBindingRefusal.Dataless, normalizedFolderRoot, normalizedFolderId);
        }

        // A failed read of a marker that exists is a refusal. A failed read because the marker is
        // absent counts as no previous binding.
        var bindingRead = FolderSessionPathSafety.TryReadTextFile(bindingPath, out var previousFolderId);
        if (!bindingRead && File.Exists(bindingPath))
        {
            return Refuse(FolderServiceBindingRefusal.BindingUnreadable, normalizedFolderRoot, normalizedFolderId);
        }

        // Blank content counts as unbound. Ids compare ordinally after trimming, so a marker
        // holding "abc" plus a newline matches folder id "abc" and folderChanged stays false.
        var hadBinding = bindingRead && !string.IsNullOrWhiteSpace(previousFolderId);
        var folderChanged = hadBinding && !string.Equals(previousFolderId!.Trim(), normalizedFolderId, StringComparison.Ordinal);

        // The folder being reassigned is on the exclusion list of the account that just signed
        // out, so this device cannot be in that account's membership. Refuse the binding rather
        // than trigger a sync under the old identity.
        if (folderChanged
            && previousAccountFolderIds is not null
            && previousAccountFolderIds.Contains(previousFolderId!.Trim()))
        {
            // Only a changed binding is checked against the list, so a marker already holding this
            // folder id passes even when that id is listed.
            return Refuse(FolderServiceBindingRefusal.ForeignAccount, normalizedFolderRoot, normalizedFolderId);
        }

        // Present = this device already bound the folder to this very id, so it only owns caches
        // from a previous session and the initial pass may consult them. Absent = a newly
        // assigned folder reusing a retained identity (an account swap): its mirror holds nothing
        // of this device's, and the initial pass must treat the folder as unknown and verify every
        // file against the server's content id rather than trust the retained cache entry.
        var resetState = folderChanged || (!hadBinding && resetUnknownState && HasServiceState(normalizedFolderRoot, serviceRoot));

        // resetState, traced: marker "A" with folder id "B" resets whatever resetUnknownState
        // says; no marker, resetUnknownState true and any state entry present also resets; a
        // marker already holding "B" never resets and ends as Ready.
        try
        {
            // The service directory must exist before Create, which may make its backup directory
            // inside it.
            Directory.CreateDirectory(serviceRoot);
            var resetPaths = resetState
                ? EnumerateResetPaths(normalizedFolderRoot, serviceRoot)
                : Array.Empty<string>();

            // An existing marker is appended last to the move list even when nothing is reset. The
            // previous marker therefore sits in the backup, and Dispose can move it back.
            var transaction = FolderServiceBindingTransaction.Create(
                serviceRoot,
                bindingPath,
                resetPaths.Concat(File.Exists(bindingPath) ? [bindingPath] : Array.Empty<string>()).ToArray());
            // A transaction that is not ready already has Result Refused, either from a linked
            // state path or from an exception inside Create, and is returned as is.
            if (!transaction.IsReady)
            {
                return transaction;
            }

            // If this write fails, disposing the transaction moves every moved-aside path back,
            // since no written marker was captured that would need protecting.
            if (!FolderSessionPathSafety.TryWriteAtomicFile(bindingPath, normalizedFolderId + Environment.NewLine))
            {
                transaction.Dispose();
                return Refuse(FolderServiceBindingRefusal.WriteFailed, normalizedFolderRoot, normalizedFolderId);
            }

            // SetResult also captures the marker's bytes and write time, which Commit and Dispose
            // later compare against. ResetAdopted means the state paths were moved aside.
            transaction.SetResult(resetState ? FolderServiceBindingResult.ResetAdopted : FolderServiceBindingResult.Ready);
            return transaction;
        }
        catch
        {
            // Any exception in the steps above, such as failing to create the service directory,
            // becomes a WriteFailed refusal.
            return Refuse(FolderServiceBindingRefusal.WriteFailed, normalizedFolderRoot, normalizedFolderId);
        }
    }

    /// <summary>
    /// The refused transaction holds no paths, so disposing it moves nothing.
    /// </summary>
    private static FolderServiceBindingTransaction Refuse(FolderServiceBindingRefusal reason, string folderRoot, string folderId)
    {
        DiagLog.Warn("FOLDER-BINDING", $"refused reason={reason} root='{folderRoot}' folder={folderId}");
        return FolderServiceBindingTransaction.RefusedFor(reason);
    }

    /// <summary>
    /// Writes the marker only if it is absent or already this exact ID. Unlike Prepare, this
    /// cannot clear another ID's retained cache and therefore cannot erase a previous Finder
    /// connection by accident.
    /// </summary>
    public static bool Record(string folderRoot, string folderId)
    {
        var normalizedFolderRoot = (folderRoot ?? string.Empty).Trim();
        var normalizedFolderId = (folderId ?? string.Empty).Trim();
        // Runs the same early checks as Begin in the same order, but failures return false with no
        // log and no refusal reason.
        if (normalizedFolderRoot.Length == 0 || FolderSessionPathSafety.TryRequestMaterialization(Path.Combine(normalizedFolderRoot, ServiceDirectoryName, BindingFileName)))
        {
            return false;
        }

        if (normalizedFolderId.Length == 0
            || !FolderSessionPathSafety.IsSafeFolderSessionPath(normalizedFolderRoot)
            || !Directory.Exists(normalizedFolderRoot))
        {
            return false;
        }

        var serviceRoot = Path.Combine(normalizedFolderRoot, ServiceDirectoryName);
        var bindingPath = Path.Combine(serviceRoot, BindingFileName);
        // Only a readable, non-blank marker with a different trimmed id stops the write; an
        // unreadable marker does not.
        if (FolderSessionPathSafety.TryReadTextFile(bindingPath, out var existing)
            && !string.IsNullOrWhiteSpace(existing)
            && !string.Equals(existing.Trim(), normalizedFolderId, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // An exact match, newline included, skips the write. A marker of "abc" with no newline
            // passes the check above and is rewritten as "abc" plus Environment.NewLine.
            if (existing == normalizedFolderId + Environment.NewLine)
            {
                return true;
            }

            Directory.CreateDirectory(serviceRoot);
            return FolderSessionPathSafety.TryWriteAtomicFile(bindingPath, normalizedFolderId + Environment.NewLine);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when any one listed entry exists. Root-level files are looked up under the folder root,
    /// the rest under the service directory.
    /// </summary>
    private static bool HasServiceState(string folderRoot, string serviceRoot)
        => StateDirectories.Any(name => Directory.Exists(Path.Combine(serviceRoot, name)))
            || StateFiles.Any(name => File.Exists(Path.Combine(serviceRoot, name)))
            || RootStateFiles.Any(name => File.Exists(Path.Combine(folderRoot, name)));

    /// <summary>
    /// The order is fixed: directories, then service files, then root files. Create names each
    /// backup by its position among the entries of this list that exist.
    /// </summary>
    private static IReadOnlyList<string> EnumerateResetPaths(string folderRoot, string serviceRoot)
        => StateDirectories.Select(name => Path.Combine(serviceRoot, name))
            .Concat(StateFiles.Select(name => Path.Combine(serviceRoot, name)))
            .Concat(RootStateFiles.Select(name => Path.Combine(folderRoot, name)))
            .ToArray();
}

/// <summary>
/// Owns one rebind attempt: the paths moved into a uniquely named backup directory, the paths that
/// were absent beforehand, and a snapshot of the written marker. On Dispose, a committed or
/// preserved transaction leaves the disk as it is. Otherwise the moves are undone, but only if
/// nothing has appeared at the original locations.
/// </summary>
internal sealed class FolderServiceBindingTransaction : IDisposable
{
    private readonly string? _bindingPath;
    private readonly string? _backupRoot;
    /// <summary>
    /// Each original location is paired with its backup location, in move order; Dispose walks the
    /// list backward.
    /// </summary>
    private readonly List<(string Original, string Backup)> _movedPaths = [];
    /// <summary>
    /// Paths that were absent when Create ran. If any of them exists at Dispose, rollback stops and
    /// everything is preserved instead.
    /// </summary>
    private readonly List<string> _rollbackCreatedPaths = [];
    /// <summary>
    /// Captured by SetResult and null until then. A null snapshot makes Commit throw and lets
    /// Dispose skip the ownership check.
    /// </summary>
    private byte[]? _ownedBinding;
    private long _ownedBindingWriteTicks;
    /// <summary>
    /// Once set, whether by Commit, by Dispose's own checks or by a caller, Dispose leaves the
    /// backups and the marker where they are.
    /// </summary>
    private bool _preserve;
    private bool _committed;
    private bool _disposed;

    public bool RollbackRestored { get; private set; }
    public bool RecoveryRetained { get; private set; }

    /// <summary>
    /// Refused instances have no binding path and no backup directory, and stay not ready, so
    /// Commit throws on them.
    /// </summary>
    private FolderServiceBindingTransaction(FolderServiceBindingResult result, FolderServiceBindingRefusal refusal)
    {
        Result = result;
        Refusal = refusal;
    }

    private FolderServiceBindingTransaction(string serviceRoot, string bindingPath)
    {
        _bindingPath = bindingPath;
        // The name is unique per transaction. The directory is only created once something has to
        // be moved or set aside.
        _backupRoot = Path.Combine(serviceRoot, $"rebind-backup-{Guid.NewGuid():N}");
        Result = FolderServiceBindingResult.Ready;
        IsReady = true;
    }

    public static FolderServiceBindingTransaction RefusedFor(FolderServiceBindingRefusal reason)
        => new(FolderServiceBindingResult.Refused, reason);

    public FolderServiceBindingRefusal Refusal { get; private set; }

    public FolderServiceBindingResult Result { get; private set; }

    public bool IsReady { get; private set; }

    internal static FolderServiceBindingTransaction Create(string serviceRoot, string bindingPath, IReadOnlyList<string> resetPaths)
    {
        var transaction = new FolderServiceBindingTransaction(serviceRoot, bindingPath);
        try
        {
            // The state directory and auth-session.json are recorded as rollback-created when
            // absent, even if they are not in the reset list. Their later appearance then blocks
            // rollback.
            var stateDirectory = Path.Combine(serviceRoot, "state");
            if (!Directory.Exists(stateDirectory))
            {
                transaction._rollbackCreatedPaths.Add(stateDirectory);
            }

            var authPath = Path.Combine(serviceRoot, "auth-session.json");
            if (!File.Exists(authPath))
            {
                transaction._rollbackCreatedPaths.Add(authPath);
            }

            // Absent reset paths are recorded too, without duplicates, since the two paths above
            // may also be among them.
            foreach (var path in resetPaths.Where(path => !File.Exists(path) && !Directory.Exists(path)))
            {
                if (!transaction._rollbackCreatedPaths.Contains(path))
                {
                    transaction._rollbackCreatedPaths.Add(path);
                }
            }

            var movableResetPaths = resetPaths.Where(path => File.Exists(path) || Directory.Exists(path)).ToArray();
            // A link among the existing reset paths refuses the whole transaction as LinkedState
            // before anything is moved.
            if (movableResetPaths.Any(HasLinkTarget))
            {
                transaction.IsReady = false;
                transaction.Result = FolderServiceBindingResult.Refused;
                transaction.Refusal = FolderServiceBindingRefusal.LinkedState;
                return transaction;
            }

            if (movableResetPaths.Length == 0)
            {
                return transaction;
            }

            Directory.CreateDirectory(transaction._backupRoot!);
            for (var i = 0; i < movableResetPaths.Length; i++)
            {
                var originalPath = movableResetPaths[i];
                // Backups are named by index with four digits, so the third moved path becomes
                // "0002".
                var backupPath = Path.Combine(transaction._backupRoot!, i.ToString("D4"));
                if (Directory.Exists(originalPath))
                {
                    Directory.Move(originalPath, backupPath);
                }
                else
                {
                    File.Move(originalPath, backupPath);
                }

                // Each move is recorded only after it succeeds. If a later move throws, the
                // Dispose in the catch restores just the paths already moved.
                transaction._movedPaths.Add((originalPath, backupPath));
            }

            return transaction;
        }
        catch
        {
            transaction.Dispose();
            return RefusedFor(FolderServiceBindingRefusal.WriteFailed);
        }
    }

    /// <summary>
    /// If the marker cannot be read back here, the transaction is preserved, so Dispose will touch
    /// nothing.
    /// </summary>
    internal void SetResult(FolderServiceBindingResult result)
    {
        Result = result;
        try
        {
            _ownedBinding = File.ReadAllBytes(_bindingPath!);
            _ownedBindingWriteTicks = File.GetLastWriteTimeUtc(_bindingPath!).Ticks;
        }
        catch
        {
            PreserveForRecovery();
        }
    }

    public void PreserveForRecovery()
    {
        _preserve = true;
        RecoveryRetained = true;
    }

    /// <summary>
    /// On success, RecoveryRetained reports whether the backup directory exists, which it does once
    /// anything was moved aside. A committed transaction never deletes it.
    /// </summary>
    public void Commit()
    {
        if (!IsReady || Result == FolderServiceBindingResult.Refused)
        {
            throw new InvalidOperationException("A refused folder binding cannot be committed.");
        }

        if (!OwnsBinding())
        {
            PreserveForRecovery();
            throw new IOException("Folder binding ownership is no longer established.");
        }

        _committed = true;
        RecoveryRetained = _backupRoot is not null && Directory.Exists(_backupRoot);
    }

    /// <summary>
    /// The marker must exist, must not be a link, and must match the snapshot in length, write time
    /// and every byte. Any exception counts as not owned.
    /// </summary>
    private bool OwnsBinding()
    {
        try
        {
            return _ownedBinding is not null
                && _bindingPath is not null
                && File.Exists(_bindingPath)
                && !HasLinkTarget(_bindingPath)
                && new FileInfo(_bindingPath).Length == _ownedBinding.Length
                && File.GetLastWriteTimeUtc(_bindingPath).Ticks == _ownedBindingWriteTicks
                && File.ReadAllBytes(_bindingPath).AsSpan().SequenceEqual(_ownedBinding);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_committed || _preserve)
        {
            return;
        }

        try
        {
            // A marker that changed since it was written belongs to someone else, so nothing is
            // moved.
            if (_ownedBinding is not null && !OwnsBinding())
            {
                PreserveForRecovery();
                return;
            }

            // Moving a backup back onto a path that has reappeared would collide with whatever now
            // exists there. Any such path, other than the marker this transaction wrote, therefore
            // preserves everything.
            foreach (var (original, _) in _movedPaths)
            {
                if (original == _bindingPath)
                {
                    continue;
                }

                if (Directory.Exists(original) || File.Exists(original))
                {
                    PreserveForRecovery();
                    return;
                }
            }

            foreach (var path in _rollbackCreatedPaths)
            {
                if (Directory.Exists(path) || File.Exists(path))
                {
                    PreserveForRecovery();
                    return;
                }
            }

            // The written marker is moved into the backup directory as rollback-binding rather
            // than deleted, which frees its path for the old marker's backup.
            if (_ownedBinding is not null && _bindingPath is not null && File.Exists(_bindingPath))
            {
                Directory.CreateDirectory(_backupRoot!);
                File.Move(_bindingPath, Path.Combine(_backupRoot!, "rollback-binding"));
                RecoveryRetained = true;
            }

            // Paths are restored in reverse order of the moves. A missing backup stops the loop
            // and preserves, and the restores already done stay in place.
            foreach (var (original, backup) in _movedPaths.AsEnumerable().Reverse())
            {
                if (Directory.Exists(backup))
                {
                    Directory.Move(backup, original);
                }
                else if (File.Exists(backup))
                {
                    File.Move(backup, original);
                }
                else
                {
                    PreserveForRecovery();
                    return;
                }
            }

            // The backup directory is deleted only when empty, so it stays whenever
            // rollback-binding was placed in it.
            RollbackRestored = true;
            if (_backupRoot is not null && Directory.Exists(_backupRoot) && !Directory.EnumerateFileSystemEntries(_backupRoot).Any())
            {
                Directory.Delete(_backupRoot);
            }
        }
        catch
        {
            // Any exception while rolling back preserves whatever remains.
            PreserveForRecovery();
        }
    }

    /// <summary>
    /// An entry counts as linked when its LinkTarget is non-null, read through DirectoryInfo for
    /// directories and through FileInfo otherwise.
    /// </summary>
    private static bool HasLinkTarget(string path)
        => Directory.Exists(path)
            ? new DirectoryInfo(path).LinkTarget is not null
            : new FileInfo(path).LinkTarget is not null;
}
