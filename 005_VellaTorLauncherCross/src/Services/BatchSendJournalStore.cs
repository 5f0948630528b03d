/*
 * Keeps one JSON journal per batch send operation under a root directory, in a subdirectory chosen
 * by owner and route, with access limited to the current user. A caller first gets a lease through
 * TryAcquire, which holds an exclusive lock file beside the journal, then loads and saves
 * snapshots through that lease. Every save runs inside TryMutate, which passes the lease
 * generation to an injectable gate and serialises mutations with an in-process lock. Before a
 * save, the store checks owner, route, revision and the fields bound at creation, then writes a
 * temporary file and moves it over the journal. ForOwner scans both routes and skips journals it
 * cannot read.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;
namespace VellaTor.Launcher.Cross.Services;
internal sealed class BatchSendJournalStore
{
    private readonly string _root;
    private readonly Action<string,string> _durableMove;
    /// <summary>
    /// Gate that gets the generation and the guarded action; by default it runs the action and
    /// ignores the generation. When it returns false, the public callers throw
    /// OperationCanceledException.
    /// </summary>
    private readonly Func<long,Func<bool>,bool> _mutate;
    private readonly object _mutationGate=new();
    /// <summary>
    /// The root is made absolute and locked down at once, so every path later combined with it is
    /// also absolute.
    /// </summary>
    internal BatchSendJournalStore(string root,Action<string,string>? durableMove=null,Func<long,Func<bool>,bool>? mutate=null){_root=Path.GetFullPath(root);_durableMove=durableMove??NativeReceiveDurability.MoveReplaceDurably;_mutate=mutate??((_,action)=>action());ProtectDirectory(_root);}
    internal string Root=>_root;
    /// <summary>
    /// The lock is taken inside the delegate handed to _mutate, so the injected gate decides
    /// whether the action runs, and the lock covers only the action itself.
    /// </summary>
    internal bool TryMutate(long generation,Func<bool> action)=>_mutate(generation,()=>{lock(_mutationGate)return action();});
    internal IReadOnlyList<BatchSendOperationSnapshot> ForOwner(BatchSendOwner owner)
    {
        var rows=new List<BatchSendOperationSnapshot>();
        // These are the only route names scanned, so a lease whose Route is any other string
        // writes journals this listing never returns.
        foreach(var route in new[]{"own-device","contact-account"})
        {
            var directory=Path.Combine(_root,owner.Namespace(route));
            if(!Directory.Exists(directory))continue;
            foreach(var file in Directory.EnumerateFiles(directory,"*.json"))
            {
                // Oversized, linked, malformed or invalid journals are skipped without a trace
                // rather than failing the listing; any other exception still propagates.
                try
                {
                    var row=Read(file);
                    // A row is kept only if its content agrees with the directory it sits in and
                    // with its file name, so a journal renamed or copied into another namespace is
                    // ignored.
                    if(row.Owner==owner&&row.RouteKind==route&&Path.GetFileNameWithoutExtension(file)==row.OperationId)rows.Add(row);
                }catch(Exception ex)when(ex is IOException||ex is InvalidDataException||ex is JsonException){}
            }
        }
        return rows;
    }
    internal BatchSendJournalLease? TryAcquire(BatchSendOwner owner,string route,string operationId,long executionGeneration,Func<bool> isCurrent)
    {
        BatchSendJournalLease? acquired=null;
        // The result leaves through the captured variable. Null means another holder has the lock,
        // while a refused gate throws instead.
        if(!TryMutate(executionGeneration,()=>{acquired=TryAcquireCore(owner,route,operationId,executionGeneration,isCurrent);return true;}))throw new OperationCanceledException();
        return acquired;
    }
    private BatchSendJournalLease? TryAcquireCore(BatchSendOwner owner,string route,string operationId,long executionGeneration,Func<bool> isCurrent)
    {
        // The return value is ignored; this runs before operationId is used to build any path.
        ManualTransferE2eProtocol.Id(operationId);
        if(!isCurrent())throw new OperationCanceledException();
        var directory=Path.Combine(_root,owner.Namespace(route));
        ProtectDirectory(directory);
        var journal=Path.Combine(directory,operationId+".json");
        var lockPath=journal+".lock";
        FileStream stream;
        // FileShare.None makes the lock exclusive, and an IOException such as a sharing violation
        // yields null rather than an error. The stream stays open for the whole lease, and Dispose
        // closes it without deleting the file.
        try{stream=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){return null;}
        // If protecting the lock file or building the lease fails, the stream is disposed so the
        // lock is not held by an orphaned handle.
        try
        {
            ProtectFile(lockPath);
            return new BatchSendJournalLease(this,journal,stream,owner,route,executionGeneration,isCurrent);
        }
        catch{stream.Dispose();throw;}
    }
    /// <summary>
    /// Only a missing file yields null; a file that exists but is unreadable still throws.
    /// </summary>
    internal BatchSendOperationSnapshot? Load(string path){if(!File.Exists(path))return null;return Read(path);}
    private static BatchSendOperationSnapshot Read(string path)
    {
        // Files over 8 MiB and symbolic links are refused before any bytes are read.
        var info=new FileInfo(path);if(info.Length>8*1024*1024||info.LinkTarget!=null)throw new InvalidDataException("Unsafe journal.");
        var row=JsonSerializer.Deserialize<BatchSendOperationSnapshot>(File.ReadAllBytes(path),ManualTransferE2eProtocol.Json)??throw new InvalidDataException("Empty journal.");
        row.Validate();return row;
    }
    internal BatchSendOperationSnapshot Write(BatchSendJournalLease lease,BatchSendOperationSnapshot row)=>Write(lease,row,null);
    /// <summary>
    /// With a transform, the input row is checked first, then transformed. A null result skips the
    /// write and returns the input row unchanged, while a non-null result is checked again in
    /// WriteCore. Without a transform, the row goes straight to WriteCore.
    /// </summary>
    internal BatchSendOperationSnapshot Write(BatchSendJournalLease lease,BatchSendOperationSnapshot row,Func<BatchSendOperationSnapshot,BatchSendOperationSnapshot?>? transform)
    {
        BatchSendOperationSnapshot? written=null;
        if(!TryMutate(lease.Generation,()=>{
            if(transform!=null)CheckWrite(lease,row);
            var next=transform==null?row:transform(row);
            written=next==null?row:WriteCore(lease,next);
            return true;
        }))throw new OperationCanceledException();
        return written!;
    }
    private void CheckWrite(BatchSendJournalLease lease,BatchSendOperationSnapshot row)
    {
        lease.Check();row.Validate();var old=Load(lease.Path);
        // The row must carry the revision currently on disk, and 0 when no journal exists. For
        // example, a stored revision of 3 requires the row to say 3 and is written as 4, so
        // callers must keep the snapshot returned by a save.
        if(row.Owner!=lease.Owner||row.RouteKind!=lease.Route||row.JournalRevision!=(old?.JournalRevision??0))throw new InvalidDataException("Batch journal ownership or revision conflict.");
        if(old!=null)RequireImmutable(old,row);
    }
    private BatchSendOperationSnapshot WriteCore(BatchSendJournalLease lease,BatchSendOperationSnapshot row)
    {
        CheckWrite(lease,row);
        // The checked additions throw OverflowException at long.MaxValue instead of wrapping.
        // Stamping the lease Id and generation records which lease wrote this revision.
        var next=row with{JournalRevision=checked(row.JournalRevision+1),LeaseOwner=lease.Id,LeaseRevision=checked(row.LeaseRevision+1),ExecutionGeneration=lease.Generation};
        // A random suffix keeps concurrent or leftover temporaries from colliding, and the file
        // sits in the journal's own directory.
        var temporary=lease.Path+".tmp-"+Guid.NewGuid().ToString("N");
        // The finally block deletes the temporary whenever the move did not consume it, including
        // when a check throws.
        try
        {
            var payload=JsonSerializer.SerializeToUtf8Bytes(next,ManualTransferE2eProtocol.Json);
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){ProtectFile(temporary);stream.Write(payload);stream.Flush(true);}
            // A stale lease stops here before the journal is replaced. The check after the move
            // cannot undo the replacement, but it turns success into cancellation for the caller.
            lease.Check();
            _durableMove(temporary,lease.Path);
            ProtectFile(lease.Path);
            lease.Check();
            return next;
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Fields set at creation may never change. Nullable bindings become fixed once non-null,
    /// CreateIntentRecorded may only go from false to true, and the item count is fixed, with items
    /// compared position by position.
    /// </summary>
    private static void RequireImmutable(BatchSendOperationSnapshot old,BatchSendOperationSnapshot next)
    {
        if(old.CreateIntentRecorded&&!next.CreateIntentRecorded||old.OperationId!=next.OperationId||old.ClientBatchId!=next.ClientBatchId||old.Destination!=next.Destination||old.CryptoVersion!=next.CryptoVersion||old.CreatedAtUtc!=next.CreatedAtUtc||old.CreatedSessionGeneration!=next.CreatedSessionGeneration||old.DraftRevision!=next.DraftRevision||old.SenderRootHash!=null&&(old.SenderRootHash!=next.SenderRootHash||old.SenderRootEpoch!=next.SenderRootEpoch)||old.RecipientRootHash!=null&&(old.RecipientRootHash!=next.RecipientRootHash||old.RecipientRootEpoch!=next.RecipientRootEpoch||old.RecipientDeviceRevision!=next.RecipientDeviceRevision)||old.CreateBody!=null&&(!next.CreateBody.HasValue||old.CreateBody.Value.GetRawText()!=next.CreateBody.Value.GetRawText())||old.Items.Count!=next.Items.Count||old.NoteReference!=next.NoteReference||old.NotePresence!=next.NotePresence||old.SelectionIdentity!=null&&old.SelectionIdentity!=next.SelectionIdentity||old.ManifestIdentity!=null&&old.ManifestIdentity!=next.ManifestIdentity||old.Fingerprint!=null&&old.Fingerprint!=next.Fingerprint)throw new InvalidDataException("Batch immutable binding changed.");
        for(var index=0;index<old.Items.Count;index++){
            var first=old.Items[index];var second=next.Items[index];
            if(first.Index!=second.Index||first.ClientTransferId!=second.ClientTransferId||first.LogicalFileName!=second.LogicalFileName||first.LogicalLength!=second.LogicalLength||first.SourcePath!=second.SourcePath||first.SourceIdentity!=second.SourceIdentity||first.SourceStamp!=second.SourceStamp||first.LogicalHash!=null&&first.LogicalHash!=second.LogicalHash||first.EnvelopeDigest!=null&&first.EnvelopeDigest!=second.EnvelopeDigest||first.PreparedPayloadRef!=null&&first.PreparedPayloadRef!=second.PreparedPayloadRef||first.Envelope!=null&&(!second.Envelope.HasValue||first.Envelope.Value.GetRawText()!=second.Envelope.Value.GetRawText())||first.WireHash!=null&&first.WireHash!=second.WireHash||first.WireLength!=null&&first.WireLength!=second.WireLength)throw new InvalidDataException("Batch item immutable binding changed.");
        }
    }
    /// <summary>
    /// On Unix the directory mode becomes owner read, write and execute only. On Windows, inherited
    /// rules are removed without copying, and the current user gets full control that children
    /// inherit. The link check runs after the directory is ensured, so a pre-existing link is
    /// refused.
    /// </summary>
    internal static void ProtectDirectory(string path){
        NativeReceiveDurability.EnsureDirectoryDurably(path);
        if(new DirectoryInfo(path).LinkTarget!=null)throw new IOException("Linked private directory.");
        if(!OperatingSystem.IsWindows()){File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);return;}
        var user=WindowsIdentity.GetCurrent().User??throw new IOException("No user identity.");
        var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(user);security.AddAccessRule(new FileSystemAccessRule(user,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));new DirectoryInfo(path).SetAccessControl(security);
    }
    internal static void ProtectFile(string path){
        // On Unix the file mode becomes owner read and write only; on Windows the same single-user
        // ACL is set without inheritance flags.
        if(!OperatingSystem.IsWindows()){File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);return;}
        var user=WindowsIdentity.GetCurrent().User??throw new IOException("No user identity.");
        var security=new FileSecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(user);security.AddAccessRule(new FileSystemAccessRule(user,FileSystemRights.FullControl,AccessControlType.Allow));new FileInfo(path).SetAccessControl(security);
    }
}
/// <summary>
/// Holds the open lock stream for one journal. Each load and save goes through Check, so the lease
/// stops working once it is disposed, its handle closes or the isCurrent callback returns false.
/// </summary>
internal sealed class BatchSendJournalLease:IDisposable
{
    private readonly BatchSendJournalStore _store;private readonly FileStream _lease;private readonly Func<bool> _current;private bool _disposed;
    /// <summary>
    /// A fresh random Id for each lease; WriteCore stores it as LeaseOwner.
    /// </summary>
    internal string Id{get;}=Guid.NewGuid().ToString("N");
    internal BatchSendJournalLease(BatchSendJournalStore store,string path,FileStream lease,BatchSendOwner owner,string route,long generation,Func<bool> current){_store=store;Path=path;_lease=lease;Owner=owner;Route=route;Generation=generation;_current=current;}
    internal string Path{get;}
    internal BatchSendOwner Owner{get;}
    internal string Route{get;}
    internal long Generation{get;}
    /// <summary>
    /// Disposal gives ObjectDisposedException, while a stale generation or closed lock handle gives
    /// OperationCanceledException.
    /// </summary>
    internal void Check(){ObjectDisposedException.ThrowIf(_disposed,this);if(!_current()||_lease.SafeFileHandle.IsClosed)throw new OperationCanceledException();}
    internal BatchSendOperationSnapshot? Load(){Check();return _store.Load(Path);}
    internal BatchSendOperationSnapshot Save(BatchSendOperationSnapshot row)=>_store.Write(this,row);
    internal BatchSendOperationSnapshot Save(BatchSendOperationSnapshot row,Func<BatchSendOperationSnapshot,BatchSendOperationSnapshot?>? transform)=>_store.Write(this,row,transform);
    /// <summary>
    /// A repeated Dispose does nothing, and the first one releases the lock file.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;_lease.Dispose();}
}
