using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Sync;
namespace VellaTor.Agent;
sealed partial class RenameIntentCoordinator:IDisposable
{
    internal const int ExpansionPageSize=128;
    internal static readonly TimeSpan ReservationLifetime=TimeSpan.FromMinutes(5);
    static readonly TimeSpan RetryInterval=TimeSpan.FromSeconds(5);
    readonly RenameIntentEnvironment _environment;readonly IRenameHintSender _sender;readonly Func<DateTimeOffset> _now;readonly Action<string,string> _notice;readonly string _rootIdentity;readonly object _gate=new();
    DurableRenameIntentStore? _store;bool _storageUnavailable;bool _identityAmbiguityAnnounced,_unsupportedAnnounced,_ready,_disposed;int _draining;string _checkpointCursor="";
    readonly string _databasePath;readonly string _scope;DateTimeOffset _retryStorageAt;int _storageFailures;bool _storageNoticeOpen,_sourceStateNoticeOpen;DateTimeOffset? _sourceStateHealthySince,_storageHealthySince;
    readonly Func<TimeSpan> _elapsed;TimeSpan? _lastConfirmedOnlineAt;DateTimeOffset _nextMaintenance;
    public IRenameObservationBarrier? ObservationBarrier{get;set;} // set before concurrent use; intentionally not gate-protected on the hot path
    internal Action? BeforeCheckpointCommit{get;set;}
    internal Func<string,FileAttributes> PathAttributes{get;set;}=File.GetAttributes;
    sealed class SourceStateUnavailableException:Exception{public SourceStateUnavailableException(Exception inner):base("Rename source/hold state is unavailable.",inner){}}
    public RenameIntentCoordinator(string databasePath,string scope,RenameIntentEnvironment environment,IRenameHintSender sender,Func<DateTimeOffset>? clock=null,Action<string,string>? notice=null)
    {_environment=environment;_elapsed=environment.MonotonicTime??(()=>Stopwatch.GetElapsedTime(0));_databasePath=databasePath;_scope=scope;_sender=sender;_now=clock??(()=>DateTimeOffset.UtcNow);_notice=notice??((m,k)=>{Console.WriteLine("[sync][NOTICE][RENAME-ATTENTION] "+m);VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(m,"agent-rename-intent",k);});_rootIdentity=environment.IdentityProvider.Read(environment.Root,true);try{_store=new DurableRenameIntentStore(databasePath,scope,_now(),ReservationLifetime);}catch(Exception ex)when(IsStorageFailure(ex)){StorageUnavailable(ex);}}
    internal DurableRenameIntentStore? StoreForTests=>_store;public void SetReady(){lock(_gate)_ready=true;}
    public void ObserveRename(string oldPath,string newPath,bool directory,LocalMutationAuthorizationObservation authorization)
    {lock(_gate){if(_disposed||!SafePair(oldPath,newPath))return;if(!WithStore(store=>{
   var now=_now();var lookupState=ReadState(oldPath);var prior=store.PriorDestination(oldPath);
   // A path with no synced hash may still be a directory. It is treated as one if an earlier
   // rename left a directory at it, or if any state row exists under "oldPath/".
   if(!directory&&lookupState?.LastSyncedHash==null)directory=prior?.Directory==true||ReadStatePage(oldPath+"/","",1).Count!=0;
   // Authorization-only bridge: rebase rows that were not attempted yet instead of
   // layering a second fence. Nothing here reads the relay or a receipt.
   if(authorization.Authorized&&!_environment.IsOutboundSuppressed()&&store.RebaseUnattempted(oldPath,newPath,directory,authorization.Epoch))return true;
   // A file that was never synced and is not the destination of an earlier rename has nothing on
   // the relay to rename, so nothing is journaled.
   if(!directory&&string.IsNullOrEmpty(lookupState?.LastSyncedHash)&&prior is null)return true;
   // INVARIANT: the destination identity is an UNAUTHENTICATED observation —
   // it is persisted as evidence and ONLY enables an identity-equal replay fence;
   // nothing here acquires an upload fence or forbids downloading this path.
   string? identity=_environment.IdentityProvider.Read(FullPath(newPath),directory);
   // A fresh GUID makes each watcher observation its own key, so repeating the same rename pair
   // never collapses into an earlier reservation.
   string key=Key("watcher",Guid.NewGuid().ToString("N"),oldPath,newPath,identity,lookupState?.Version,authorization.Epoch);
   bool markedDirectoryNeedsTraversal=directory&&ReadStatePage(oldPath+"/","",1).Count>0;
   // "chain" marks a rename of a path that only exists as an earlier rename's destination. A
   // directory that still has child state rows needs its own traversal, so it stays "watcher".
   string origin=prior is not null&&lookupState?.LastSyncedHash==null&&!markedDirectoryNeedsTraversal?"chain":"watcher";
   long id=store.ReserveOrdered(key,oldPath,newPath,directory,lookupState?.Version??0,lookupState?.LastSyncedHash,identity,authorization,origin,now.UtcTicks,(now+ReservationLifetime).UtcTicks,prior?.Id);
   var reserved=store.Get(id);
   HoldSource(reserved!,oldPath);
   // A false result means storage or source state failed. Throwing makes the caller reconcile
   // instead of silently uploading the new path as unrelated content.
   return true;},false)) throw new IOException("Rename observation could not be committed; reconciliation is required.");}}
    // This performs only bounded local SQLite lookups. It never calls the relay.
    // A second equal disk identity with different paths proves "somewhere else" and is kept;
    // inode/FileId recycling cannot authorize a rename by path/hash alone.
    public void ObservePath(string relativePath){lock(_gate){if(_disposed||!_environment.IsUsableRelativePath(relativePath))return;WithStore(store=>DiscoverRecovery(store,relativePath));}}
    void DiscoverRecovery(DurableRenameIntentStore store,string path)
    {
        if(store.IsBlocked(path)||IsQuarantined(path))return;
        string? newIdentity=_environment.IdentityProvider.Read(FullPath(path),false);
        // Without a matching root or readable identity, nothing can be proven. Copies are only
        // flagged when the path is unsynced and identities were recorded before.
        if(!RootMatches()||newIdentity is null){
            if(ReadState(path)?.LastSyncedHash is null&&store.HasIdentityHistory())
                Ambiguous("OS identity is unavailable; a missed rename cannot be proved and existing copies are kept.");
            return;
        }
        var destinationCheckpoint=store.IdentityAt(path,null);
        // The path already carries its own checkpointed identity under this root, so it is not a
        // moved object.
        if(destinationCheckpoint is not null&&destinationCheckpoint.Identity==newIdentity&&destinationCheckpoint.RootIdentity==_rootIdentity)return;
        var matches=store.FindIdentity(newIdentity,_rootIdentity);
        if(matches.Count==0)return;
        // The lookup exists only after a watcher/hydration observation. A proven previous path under
        // the current verified root reattaches as a strong rename. Multiple candidates remain bounded
        // ambiguity rather than walking the unindexed source-state table inside this outbound gate.
        if(matches.Count!=1){Ambiguous("File identity has multiple previous paths; no rename is inferred and both copies are kept.");return;}
        var source=matches[0];var authorization=_environment.ObserveAuthorization();
        bool AuthorizationCurrent()=>!IsQuarantined(source.Path)
            ||ReadExternalState(()=>_environment.CanRecoverLocalDelete?.Invoke(source.Path,authorization.Epoch)??false);
        if(IsQuarantined(source.Path)
            &&(!authorization.Authorized||source.AuthorizationEpoch!=authorization.Epoch||!AuthorizationCurrent()))return;
        var state=ReadState(source.Path);
        if(!SafePair(source.Path,path)||RecoverySourcePresent(source.Path,path)||state is null||state.Version!=source.Version
            ||!HashEquals(state.LastSyncedHash,source.Hash)||!authorization.Authorized||source.AuthorizationEpoch!=authorization.Epoch
            ||!AuthorizationCurrent()||_environment.IsOutboundSuppressed()){
            Ambiguous("Previous path/version/authorization does not prove this rename; both copies are kept.");return;}
        // The same source/destination pair at this version and epoch was already reserved;
        // observing it again must not create a second intent.
        if(store.HasObservedPair(source.Path,path,source.Version,authorization.Epoch,source.ObservedIntentId))return;
        // Staleness, not only presence.  A concurrent delete/replacement must never
        // inherit the authority-derived identity above.
        if(_environment.IdentityProvider.Read(FullPath(path),false)!=newIdentity)return;
        var now=_now();long key=store.Reserve(Key("recovery",source.Path,path,newIdentity,source.Version,source.ObservedIntentId),source.Path,path,
            false,source.Version,source.Hash,newIdentity,authorization,"recovery",now.UtcTicks,(now+ReservationLifetime).UtcTicks);
        HoldSource(store.Get(key)!,source.Path);
    }
    // The first post-reconnect page rebuilds missed same-process file identities from hashes already
    // proven by a completed sync pass. It is bounded and runs beside local-only work, never holding
    // the outbound transaction gate across relay I/O.
    public Task RememberSyncedFileAsync(string path,LocalStateEntry expected,CancellationToken token)
        {RememberFileIdentity(path,expected,token,true);return Task.CompletedTask;}
    public Task RememberCommittedInboundFileAsync(string path,LocalStateEntry expected,CancellationToken token)
        {RememberFileIdentity(path,expected,token,false);return Task.CompletedTask;}
    public void RememberCommittedUploadedFile(string path,int version,string contentHash,CancellationToken token=default)
        => RememberFileIdentity(path,new LocalStateEntry(path,version,contentHash,null,null,false),token,false);
    void RememberFileIdentity(string path,LocalStateEntry expected,CancellationToken token,bool requireReady)
    {
        token.ThrowIfCancellationRequested();
        lock(_gate){
            // Only a positive version with a synced hash can seed identity evidence. Version 0 or
            // a null hash returns without writing.
            if((requireReady&&!_ready)||_disposed||expected?.LastSyncedHash is null||expected.Version<=0)return;
            WithStore(store=>{
                var authorization=_environment.ObserveAuthorization();
                var existing=store.IdentityAt(path);
                if(requireReady&&existing is not null&&existing.RootIdentity==_rootIdentity&&existing.Version==expected.Version
                    &&HashEquals(existing.Hash,expected.LastSyncedHash)&&existing.AuthorizationEpoch==authorization.Epoch)return;
                // The existing-checkpoint shortcut runs before these checks on purpose, since it
                // makes no new claim.
                if(_rootIdentity is null||!_environment.IsUsableRelativePath(path)||!RootMatches()||IsQuarantined(path)||_environment.IsOutboundSuppressed()||store.IsBlocked(path))return;
                // Unlike the hot discovery path, remembering a freshly synced object must
                // survive reconnect/tray restart.  One bounded inventory seeds the future
                // watcher work; this write never participates in the outbound transaction.
                if(!authorization.Authorized)return;
                string? identity=CheckpointObjectIdentity(path,expected.LastSyncedHash);
                if(identity is null)return;
                // Test-only seam: capture/upload happens before this write-only
                // checkpoint, so a watcher may commit (and intentionally block this
                // flag-protected path) during that pre-gate bookkeeping.
                BeforeCheckpointCommit?.Invoke();
                // A replacement between hashing and caching would become ordinary evidence
                // for a future rename.  Re-prove the exact revision/authority under the
                // coordinator gate.
                var current=ReadState(path);var currentAuthorization=_environment.ObserveAuthorization();
                if(current is null||current.Version!=expected.Version||!HashEquals(current.LastSyncedHash,expected.LastSyncedHash)
                    ||!currentAuthorization.Authorized||currentAuthorization.Epoch!=authorization.Epoch
                    ||CheckpointObjectIdentity(path,expected.LastSyncedHash)!=identity||!RootMatches()
                    ||IsQuarantined(path)||_environment.IsOutboundSuppressed())return;
                // The epoch stored is the one observed second. The comparison above guarantees it
                // equals the first.
                store.Remember(new RenameIdentityCheckpoint(path,identity,_rootIdentity,expected.Version,expected.LastSyncedHash,currentAuthorization.Epoch,0));
            });
        }
    }
    async Task LearnCheckpointPageAsync(CancellationToken token)
    {
        // A failed/reconnecting receipt path must not miss a discovery before a rename. Keep this read
        // low and idle-only; historical rows stay usable across restarts because identity never expires.
        IReadOnlyList<LocalStateEntry>? states;
        lock(_gate)
        {
            if(!_ready||_disposed||_environment.IsOutboundSuppressed())return;
            states=WithStore(_=>ReadStatePage("",_checkpointCursor,32),(IReadOnlyList<LocalStateEntry>?)null);
            if(states is null)return;
            // Fewer than 32 rows means the table end was reached, so the cursor wraps to the
            // start. Otherwise the next page resumes after the last path read.
            _checkpointCursor=states.Count<32?"":states[^1].RelativePath;
        }
        // Each state is handled under its own short lock, so uploads can interleave between items.
        foreach(var state in states)
        {
            lock(_gate)WithStore(store=>
            {
                var parent=store.ActiveSource(state.RelativePath,_now().UtcTicks);
                // A state-page child inside an already expanded directory source is
                // expanded under this coordinator gate like ExpandPending does.
                if(parent?.Directory!=true||parent.Outcome!="expanded"
                    ||!state.RelativePath.StartsWith(parent.OldPath+"/",StringComparison.Ordinal))return;
                // Children of an already expanded directory source found by the checkpoint scan
                // are added to that expansion, mapped by swapping the old prefix for the new one.
                store.Expand(parent,new[]{state},true,
                    item=>SafePair(item.RelativePath,parent.NewPath+item.RelativePath[parent.OldPath.Length..]),_now().UtcTicks,
                    (item,transaction)=>ChildIdentity(store,parent,item,transaction));
            });
            // requireReady is true here, so an identity already checkpointed for the same version,
            // hash, root and epoch is skipped cheaply.
            await RememberSyncedFileAsync(state.RelativePath,state,token);
        }
    }
    public bool JournalsSource(string path){lock(_gate){if(_disposed)return false;return WithStore(store=>store.ActiveSource(path,_now().UtcTicks)is not null,false);}}
    // Presence witnesses alone are not permission: one exact source hold preserves a completed peer
    // rename until its same-prefix chain/size-limited expansion resolves. File-hydration and new upload
    // starts use this predicate without touching outbound publication/commit fences.
    public bool PreservesSourceAbsence(string path)
    {lock(_gate){
        if(_disposed||!_environment.IsUsableRelativePath(path))return false;
        return WithStore(store=>{
            if(PathExists(path))return false;
            // A hold is reported only when the source is absent and an active intent still holds
            // it. A present path always returns false.
            var intent=store.ActiveSource(path,_now().UtcTicks);return intent is not null&&HoldSource(intent,path);},false);
    }}
    // Trusted local receipt-adoption paths cannot carry the ordinary sync-manifest authorization:
    // observing the pre-abort A write intentionally advanced the authorization epoch, while A itself
    // still faithfully represents D while E is absent. Keep the exact SQLite journal/pair/case/source
    // proof, but swap only the environmental authorization observations.
    bool NativeCaseAliasSource(RenameIntent intent,string path,bool receipt=false)
    {
        // The parent hold is deliberately only a cache of the already journal-authorized
        // source act. After an acknowledged tombstone has purged its state rows,
        // that cache may be deleted while the durable source/destination journal
        // and their local objects remain exactly authorized. Resolve the discovery
        // root without the provider/authorization reads below; child cache validity
        // still requires this parent in the foreign branch.
        RenameIntent? parent=intent.Directory?intent:
            intent.ParentId is {} parentId?_store?.Get(parentId):null;
        // Authorization is judged on the directory root when one exists, so every child shares its
        // parent's epoch and case-only proof.
        var coherence=parent is not null&&parent.Directory?parent:intent;
        var authorization=receipt
            ?_environment.ReceiptAuthorization?.Invoke()??new LocalMutationAuthorizationObservation(0,false)
            :_environment.ObserveAuthorization();
        if(!RootMatches()||!coherence.Authorized||!authorization.Authorized
            ||coherence.AuthorizationEpoch!=authorization.Epoch
            ||!SafePair(coherence.OldPath,coherence.NewPath)
            ||!RemoteRenameApplication.IsCaseOnlyRename(coherence.OldPath,coherence.NewPath))return false;
        if(parent is null||!parent.Directory){
            // A non-directory receipt can prove a pre-existing alias directly. The
            // crash-in-clobber transient is handled by the parent/childless rules below
            // and the durable parent journal, never by allowing both spellings here.
            return path==intent.OldPath&&intent.FileIdentity is not null
                &&CaseAliasRespelling.HasAppliedDestinationSpelling(FullPath(intent.OldPath),FullPath(intent.NewPath))
                &&_environment.IdentityProvider.Read(FullPath(intent.NewPath),false)==intent.FileIdentity;
        }
        // A directory case-alias witness is more than the two leaf names. A losing sibling's child crash
        // after the parent clobber is hydratable, while its childless crash is pruned.  Recompute the
        // exact device:inode resolution on every startup repair instead of trusting either the journal's
        // intent or ordinary sync authorization. Any disk disagreement leaves both actual spellings untouched.
        if(parent.FileIdentity is null
            ||CaseAliasRespelling.ReadActualDirectoryName(FullPath(parent.NewPath))
                !=Path.GetFileName(parent.NewPath)
            ||_environment.IdentityProvider.Read(FullPath(parent.OldPath),true)!=parent.FileIdentity
            ||_environment.IdentityProvider.Read(FullPath(parent.NewPath),true)!=parent.FileIdentity)return false;
        // The directory's own old spelling is proven by the checks just above: both spellings
        // resolve to the parent identity, and the new name is the actual on-disk name.
        if(path==parent.OldPath)return true;
        // Foreign cache children are deliberately judged by their retained source
        // hash/checkpoint, not their transient spelling: a losing one of several
        // shared cache rows can still be a children-less startup crash. Requiring
        // prefix presence here is what pruned/hydrated that sibling.
        if(_store is null||!path.StartsWith(parent.OldPath+"/",StringComparison.Ordinal))return false;
        string expectedDestination=parent.NewPath+path[parent.OldPath.Length..];
        if(!SafePair(path,expectedDestination))return false;
        var state=ReadState(path);
        if(state is null||(!intent.Directory&&(path!=intent.OldPath||expectedDestination!=intent.NewPath
            ||state.Version!=intent.SourceVersion||!HashEquals(state.LastSyncedHash,intent.SourceHash))))
            return false;
        string? identity=CheckpointIdentity(_store,state,parent.AuthorizationEpoch);
        // A child must carry a per-object identity, not a directory-marker proof. Both spellings
        // must resolve to it.
        return identity is not null&&!identity.StartsWith("directory:",StringComparison.Ordinal)
            &&(intent.Directory||intent.FileIdentity==identity)
            &&_environment.IdentityProvider.Read(FullPath(path),false)==identity
            &&_environment.IdentityProvider.Read(FullPath(expectedDestination),false)==identity;
    }
    bool ReceiptSourceCurrent(RenameIntent intent,string path)
    {
        if(NativeCaseAliasSource(intent,path,receipt:true))return true;
        // An exact private-receipt solicitation may intentionally run at a crash boundary
        // that the correctness hold/sweep must refuse. Report only; never release,
        // reserve, announce another act, or publish from this pure witness.
        RenameIntent? parent=intent.ParentId is {} parentId?_store?.Get(parentId):null;
        var coherence=parent is not null&&parent.Directory?parent:intent;
        var authorization=_environment.ReceiptAuthorization?.Invoke()
            ?? new LocalMutationAuthorizationObservation(0,false);
        var state=ReadState(path);
        if(RootMatches()&&coherence.Authorized&&authorization.Authorized
            &&coherence.AuthorizationEpoch==authorization.Epoch
            &&SafePair(intent.OldPath,intent.NewPath)
            &&RemoteRenameApplication.IsCaseOnlyRename(intent.OldPath,intent.NewPath)
            &&path==intent.OldPath&&state is not null
            &&state.Version==intent.SourceVersion&&HashEquals(state.LastSyncedHash,intent.SourceHash)
            &&ManifestRenameAudit.IsDefinitelyAbsent(FullPath(path))&&intent.FileIdentity is not null
            &&(parent is null||!parent.Directory
                ||_environment.IdentityProvider.Read(FullPath(parent.NewPath),true)==parent.FileIdentity)
            // Exact old right-hand component plus the same parent proves the loser.
            // A raw device:inode equality is not a sibling identity on Linux, whose
            // inode cache is deliberately parented and can be reused by distinct names.
            &&(parent is null||!parent.Directory||!PathExists(parent.OldPath)
                ||NativeCaseAliasSource(parent,parent.OldPath,receipt:true)))
        {
            // Marker intents prove presence through the parent directory; ordinary files compare
            // the identity at the new path.
            return intent.FileIdentity.StartsWith("directory:",StringComparison.Ordinal)
                ? _store is not null&&DestinationPresent(_store,intent)
                : _environment.IdentityProvider.Read(FullPath(intent.NewPath),false)==intent.FileIdentity;
        }
        return false;
    }
    bool HoldSource(RenameIntent intent,string path)
    {
        // An expired hold or a present source that is not a proven case alias is never held.
        if(intent.HoldUntilTicks<=_now().UtcTicks
            || (PathExists(path)&&!NativeCaseAliasSource(intent,path)))return false;
        // Exact path-pair learning, not expansion presence, is the authority.
        // Source spelling never contributes to either receipt key.
        var once=_environment.HoldSourceOnce;
        if(once!=null){
            var parent=intent.Directory?intent:intent.ParentId is {} parentId?_store?.Get(parentId):null;
            // A child hold is refused when its directory's own hold has lapsed, so children never
            // outlive the parent fence.
            if(parent?.Directory==true&&!string.Equals(path,parent.OldPath,StringComparison.Ordinal)
               &&(parent.HoldUntilTicks<=_now().UtcTicks
                   || (PathExists(parent.OldPath)&&!NativeCaseAliasSource(parent,parent.OldPath))))return false;
            // Receipt keys use the scope, the root intent id and the hold path, never the
            // destination spelling.
            string childReceipt=Key(_scope,intent.ParentId??intent.Id,path);
            bool held=parent?.Directory==true&&path!=parent.OldPath&&_environment.HoldDirectorySourceOnce is {} directoryOnce
                ?ReadExternalState(()=>directoryOnce(parent.OldPath,parent.NewPath,
                    Key(_scope,parent.Id,parent.OldPath),path,childReceipt))
                :ReadExternalState(()=>(parent?.Directory!=true||path==parent.OldPath
                    ||once(parent.OldPath,Key(_scope,parent.Id,parent.OldPath)))
                    &&once(path,childReceipt));
            // Announcements happen only after a successful hold of an accepted intent or accepted
            // parent, so peers are never told of a rename whose source is not held.
            if(held&&(intent.Outcome=="accepted"||parent?.Outcome=="accepted")
               &&_environment.SourceReceiptAnnounced is {} receiptAnnounced)
            {
                var root=parent?.Directory==true?parent:intent;
                string destination=root.NewPath+path[root.OldPath.Length..];
                bool directoryRoot=root.Directory&&string.Equals(path,root.OldPath,StringComparison.Ordinal);
                var proof=directoryRoot?root:intent;
                ReadExternalState(()=>{
                    receiptAnnounced(path,destination,false,
                        Key(_scope,intent.ParentId??intent.Id,path),proof.SourceVersion,proof.SourceHash,directoryRoot,directoryRoot?null:()=>ReceiptSourceCurrent(intent,path));return true;});
            }
            if(held&&(intent.Outcome=="accepted"||parent?.Outcome=="accepted")
               &&_environment.SourceAnnounced is {} announced)
            {
                var source=parent?.Directory==true?parent:intent;
                ReadExternalState(()=>{announced(source.OldPath,source.NewPath,source.Directory);return true;});
            }
            return held;
        }
        return ReadExternalState(()=>{_environment.HoldSource(path);return true;});
    }
    public bool IsUsableQueuedPath(string path)
    {
        // An embedded NUL is rejected before any path API sees it.
        if(path.IndexOf('\0')>=0)return false;
        if(!PreservedLocalResolution.IsSafeRelativePath(path))return false;
        try{return _environment.IsUsableRelativePath(path);}
        catch(Exception ex)when(ex is ArgumentException or NotSupportedException or PathTooLongException)
        {return false;}
    }
    /// <summary>
    /// Pending observations refuse publication before taking the gate, since an unjournaled rename
    /// might block this path.
    /// </summary>
    public bool CanPublish(string path){if(ObservationBarrier?.HasPending==true)return false;lock(_gate)return CanPublishLocked(path);}
    bool CanPublishLocked(string path)
    {
        if(_disposed||!_ready)return false;
        return WithStore(s=>!s.IsBlocked(path),true);
    }
    // An EMPTY path set starts immediately and cannot contend with a
    // rename pair — so a publication disposition call may safely pass nothing.
    public Task<T?> StartPublication<T>(IReadOnlyList<string> paths,Func<Task<T?>> start,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Waiting for observations happens outside _gate; AfterObservationsAsync re-checks every
        // path after draining.
        if(ObservationBarrier?.HasPending==true)return AfterObservationsAsync(paths,start,cancellationToken);
        // LOCK-ORDER TRAP: never drain while holding `_gate` — a
        // drainer blocked inside DrainOnceAsync→ExpandPending(8)→_gate would
        // deadlock against an uploader doing WithStore→drain. Only the cheap
        // "should we wait" probe runs under the gate; awaiting happens after all
        // coordinator locks are released.
        lock(_gate)
        {
            if(_environment.IsOutboundSuppressed())throw new RenamePublicationDeferredException();
            // Any single blocked or unusable path defers the whole publication. An empty list
            // passes straight to start.
            foreach(var path in paths)if(!CanPublishLocked(path)||!_environment.IsUsableRelativePath(path))
                throw new RenamePublicationDeferredException();
            var b=ObservationBarrier;return b is null?start():b.StartIfDrained(start);
        }
    }
    async Task<T?> AfterObservationsAsync<T>(IReadOnlyList<string> paths,Func<Task<T?>> start,CancellationToken cancellationToken)
    {
        var barrier=ObservationBarrier!;await barrier.DrainAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Task<T?> pending;
        lock(_gate)
        {
            if(_environment.IsOutboundSuppressed())throw new RenamePublicationDeferredException();
            foreach(var path in paths)if(!CanPublishLocked(path)||!_environment.IsUsableRelativePath(path))
                throw new RenamePublicationDeferredException();
            pending=barrier.StartIfDrained(start);
        }
        // The await runs after leaving the gate, so the started publication never holds _gate.
        return await pending.ConfigureAwait(false);
    }
    public Task<T?> StartHintPublication<T>(RenameIntent intent,Func<Task<T?>> start)
    {
        lock(_gate)
        {
            // A hint is published only for an attempted, still-pending intent. Its source must be
            // unchanged, its destination present, and its authorization epoch current.
            if(!WithStore(store=>{var current=store.Get(intent.Id);var authorization=_environment.ObserveAuthorization();
            var source=ReadState(intent.OldPath);
            return !_disposed&&_ready&&current?.Outcome=="pending"&&current.Attempted
                &&source is not null&&source.Version==intent.SourceVersion&&HashEquals(source.LastSyncedHash,intent.SourceHash)
                &&DestinationPresent(store,intent)
                &&(intent.Origin!="recovery"||!RecoverySourcePresent(intent.OldPath,intent.NewPath))
                &&current.NewPath==intent.NewPath&&authorization.Authorized&&authorization.Epoch==intent.AuthorizationEpoch
                && !_environment.IsOutboundSuppressed()
                && SafePair(intent.OldPath,intent.NewPath)
                && !IsQuarantined(intent.NewPath);},false))throw new RenamePublicationDeferredException();
            var barrier=ObservationBarrier;
            return barrier is null?start():barrier.StartIfDrained(start);
        }
    }
    public void ExpandPending(int maxPages=8)
    {
        for(int i=0;i<maxPages;i++){
            lock(_gate){
                if(_disposed)break;
                RenameIntent? parent=null;
                if(!WithStore(store=>{
                    parent=store.Pending(directoryOnly:true,now:_now().UtcTicks,limit:1).FirstOrDefault();
                    if(parent is null)return false;
                    // A parent that waits on another intent is postponed by RetryInterval and
                    // counts as progress, so the loop goes on to the next page.
                    if(store.DependencyPending(parent)){store.Retry(parent.Id,(_now()+RetryInterval).UtcTicks);return true;}
                    // A child itself carries Origin=="chain"; only an unresolved directory rename input is stale.
                    if(parent.Origin=="chain"){Resolve(store,parent,"ambiguous","An attempted intermediate rename has no confirmed shared directory version; copies are kept.",8,"rename-intent-recovery-ambiguous");return true;}
                    var states=ReadStatePage(parent.OldPath+"/",parent.Cursor,ExpansionPageSize);
                    foreach(var state in states)
                        try{if(_environment.IsUsableRelativePath(state.RelativePath))HoldSource(parent,state.RelativePath);}
                        catch(SourceStateUnavailableException sourceState){SourceStateUnavailable(sourceState);}
                    // A page shorter than ExpansionPageSize marks the last page, which completes
                    // expansion. Child destinations swap the old prefix for the new one.
                    store.Expand(parent,states,states.Count<ExpansionPageSize,item=>SafePair(item.RelativePath,parent.NewPath+item.RelativePath[parent.OldPath.Length..]),_now().UtcTicks,(item,transaction)=>ChildIdentity(store,parent,item,transaction));
                    return true;
                },false,store=>{if(parent is not null)store.Retry(parent.Id,(_now()+RetryInterval).UtcTicks);}))break;
            }
        }
    }
    public async Task DrainOnceAsync(CancellationToken cancellationToken)
    {
        // Only one drain runs at a time. A concurrent caller returns immediately instead of
        // queueing. The flag is cleared in finally, so a cancelled or faulting drain does not
        // wedge later sweeps.
        if(Interlocked.CompareExchange(ref _draining,1,0)!=0)return;
        try
        {
            // Block only on observations already queued when the sweep began; never
            // wait for a live event source to reach an artificial idle point.
            {
                // The gate is released before awaiting the barrier. Holding _gate across
                // DrainAsync would invert the lock order described in StartPublication.
                lock(_gate)if(_disposed||!_ready)return;
                var fixedFence=ObservationBarrier;
                if(fixedFence is not null)await fixedFence.DrainAsync(cancellationToken);
            }
            // All network/authority work is outside SQLite's write transaction. Select committed work,
            // run up to eight idempotent hints concurrently, then record each typed outcome atomically.
            ExpandPending();
            IReadOnlyList<RenameIntent> pending;
            lock(_gate)
                pending=WithStore(store=>store.Pending(directoryOnly:false,now:_now().UtcTicks,limit:64),(IReadOnlyList<RenameIntent>)Array.Empty<RenameIntent>())!;
            bool reachable=false;var attemptStarted=_elapsed();
            // Hints are sent eight at a time, up to the 64 intents selected. Each ProcessAsync
            // result is true when the relay was reached; null or false counts as unreachable.
            foreach(var batch in pending.Chunk(8)){var outcomes=await Task.WhenAll(batch.Select(intent=>ProcessAsync(intent,cancellationToken)));reachable|=outcomes.Any(value=>value.GetValueOrDefault());}
            // Accrue bounded ONLINE time toward this generation's safety timeout so
            // offline gaps never burn the upgraded-peer window: a full sweep of pending
            // work that reaches the relay counts the elapsed span from the attempt's
            // start, capped at 2×RetryInterval (covers the p95-scale payload round
            // trip, never an outage/reconnect gap). Per-worker bookkeeping would race
            // the parent hint's Complete; one per-sweep debt credit cannot.
            lock(_gate){
                if(pending.Count>0){
                var afterAttempt=_elapsed();
                if(reachable&&!_environment.IsOutboundSuppressed()){
                    var online=afterAttempt-attemptStarted;
                    // The gap since the last confirmed online moment is credited only when it is
                    // no more than 10 seconds (2×RetryInterval). Example: the last sweep confirmed
                    // at t=100s, this one starts at 106s and ends at 107s. Online time is
                    // 1s+6s=7s. If it had started at 111s, only the 1s attempt would count.
                    if(_lastConfirmedOnlineAt is {} confirmed&&attemptStarted>=confirmed
                        &&attemptStarted-confirmed<=RetryInterval+RetryInterval)
                        online+=attemptStarted-confirmed;
                    if(online>TimeSpan.Zero)WithStore(store=>store.AdvanceOnline(online));
                    // This records the end of the attempt, not its start, so the next sweep's gap
                    // is measured from when the relay last answered.
                    _lastConfirmedOnlineAt=afterAttempt;
                }else{
                    // Reset too: TimeSpan.Zero is the monotonic epoch on some
                    // platforms, and a last-confirmed from a different epoch
                    // (suspend/restart, AppHost embeddings) must not credit non-online
                    // time via the 2×RetryInterval cap.
                    _lastConfirmedOnlineAt=null;
                }}
                // Both states below are committed bookkeeping performed INSIDE the coordinator gate,
                // not outbound I/O that sends the bookkeeping-only resolution.
                WithStore(store=>{
                    foreach(var timeout in store.UnreportedTimeouts())Notice(store,timeout,1,"Rename upload fence expired; additive sharing resumes, but its announcement remains queued.","rename-intent-timeout");
                    // Reaps both expired hold rows and reservations that cannot open or
                    // finish their metadata-only upload/destination fence; a later 204
                    // can no longer turn a reclaimed intent into a false success.
                    if(_now()>=_nextMaintenance){store.Prune(_now().UtcTicks);_nextMaintenance=_now()+TimeSpan.FromMinutes(1);}});
            }
            // Learning checkpoints runs last, after the drain flag work, and takes _gate per item,
            // so relay hints above are never blocked behind it.
            await LearnCheckpointPageAsync(cancellationToken);
        }finally{Volatile.Write(ref _draining,0);}
    }
    void Resolve(DurableRenameIntentStore store,RenameIntent intent,string outcome,string message,int mask,string fingerprint)
    {if(store.Complete(intent.Id,outcome,_now().UtcTicks))Notice(store,intent,mask,message,fingerprint);}
    void Notice(DurableRenameIntentStore store,RenameIntent intent,int mask,string message,string fingerprint)
    {if(store.TakeNotice(intent.ParentId??intent.Id,mask))Report(message,fingerprint);}
    void Ambiguous(string message){
        // A single in-memory flag plus a per-assembly-version store notice caps this report at
        // once per process and once per installed version.
        if(_identityAmbiguityAnnounced)return;_identityAmbiguityAnnounced=true;
        if(WithStore(store=>store.TakeFolderVersionNotice("A2R2-identity:"+typeof(RenameIntentCoordinator).Assembly.GetName().Version),false))
            Report(message,"rename-intent-recovery-ambiguous");
    }
    bool SafePair(string oldPath,string newPath){return RenameResolutionPolicy.Classify(oldPath,newPath)!=default(RenameAnnouncementDisposition)&&_environment.IsUsableRelativePath(oldPath)&&_environment.IsUsableRelativePath(newPath);}
    bool RootMatches(){return _rootIdentity!=null&&_environment.IdentityProvider.Read(_environment.Root,true)==_rootIdentity;}
    string FullPath(string path)=>Path.Combine(_environment.Root,path.Replace('/',Path.DirectorySeparatorChar));
    static bool HashEquals(string? a,string? b)=>a!=null&&b!=null&&string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each field is written as its invariant-culture text length, a colon, then the text, so
    /// adjacent fields cannot run together. ("ab","c") gives "2:ab1:c" and ("a","bc") gives
    /// "1:a2:bc", which are different. Null becomes "0:". The SHA-256 of the UTF-8 result is
    /// returned as 64 uppercase hex characters.
    /// </summary>
    internal static string Key(params object?[] fields){return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(fields.Select(@field=>{var text=Convert.ToString(@field,System.Globalization.CultureInfo.InvariantCulture)??"";return text.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)+":" +text;}).ToArray()))));}
    static T ReadExternalState<T>(Func<T> read){try{return read();}catch(Exception ex)when(IsStorageFailure(ex)){throw new SourceStateUnavailableException(ex);}}
    FileAttributes? ExistingAttributes(string path)=>ReadExternalState<FileAttributes?>(()=>{try{return PathAttributes(FullPath(path));}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}});
    bool DestinationPresent(DurableRenameIntentStore store,RenameIntent intent)
    {
        if(!RootMatches())return false;
        var attributes=ExistingAttributes(intent.NewPath);
        if(attributes is not null)return (attributes.Value&FileAttributes.Directory)==0
            &&intent.FileIdentity!=null&&!intent.FileIdentity.StartsWith("directory:",StringComparison.Ordinal)
            &&_environment.IdentityProvider.Read(FullPath(intent.NewPath),false)==intent.FileIdentity;
        // Exact rename of one directory marker is stored under the wrapper's absolute relative key,
        // so a child journal can prove presence of both marker spellings without rebasing payload paths.
        if(intent.Origin!="child"||intent.ParentId is not {} parentId
            ||!DirectoryMarkerPolicy.IsMarkerPath(intent.OldPath)||!DirectoryMarkerPolicy.IsMarkerPath(intent.NewPath)
            ||!HashEquals(intent.SourceHash,DirectoryMarkerPolicy.EmptyMarkerHash))return false;
        var parent=store.Get(parentId);
        if(parent is null||!parent.Directory||!intent.OldPath.StartsWith(parent.OldPath+"/",StringComparison.Ordinal)
            ||!string.Equals(intent.NewPath,parent.NewPath+intent.OldPath[parent.OldPath.Length..],StringComparison.Ordinal)
            ||!SafePair(parent.OldPath,parent.NewPath))return false;
        // The parent destination is everything before the last '/', so a marker path always has a
        // parent component here.
        string parentDestination=intent.NewPath[..intent.NewPath.LastIndexOf('/')];
        var parentAttributes=ExistingAttributes(parentDestination);
        // Requiring the still-current parent destination keeps the identity recheck
        // meaningful: a sibling cycle cannot launch orphan marker hints whose
        // parent fence is gone. The missing case below is the one proven empty,
        // parent-complete, journal-owned directory crash window.
        return parentAttributes.HasValue
            && (parentAttributes.Value&FileAttributes.Directory)!=0
            && parent.FileIdentity is not null
            && _environment.IdentityProvider.Read(FullPath(parent.NewPath),true)==parent.FileIdentity
            && intent.FileIdentity is not null && intent.FileIdentity.StartsWith("directory:",StringComparison.Ordinal)
            && _environment.IdentityProvider.Read(FullPath(parentDestination),true)
                ==intent.FileIdentity["directory:".Length..];
    }
    string? CheckpointObjectIdentity(string path,string hash)
    {
        if(DirectoryMarkerPolicy.IsMarkerPath(path)&&HashEquals(hash,DirectoryMarkerPolicy.EmptyMarkerHash))
        {
            var attributes=ExistingAttributes(path);
            if(attributes is null)
            {
                // A marker at the root (split <= 0) has no parent directory to stand in for it, so
                // no identity is produced.
                int split=path.LastIndexOf('/');if(split<=0)return null;string parentPath=path[..split];
                var parentAttributes=ExistingAttributes(parentPath);
                if(!parentAttributes.HasValue||(parentAttributes.Value&FileAttributes.Directory)==0)return null;
                string? parentIdentity=_environment.IdentityProvider.Read(FullPath(parentPath),true);
                // A missing empty marker borrows its folder's identity, prefixed "directory:" so
                // it is never confused with a file identity.
                return parentIdentity is null?null:"directory:"+parentIdentity;
            }
        }
        return _environment.IdentityProvider.Read(FullPath(path),false);
    }
    string? CheckpointIdentity(DurableRenameIntentStore store,LocalStateEntry source,int epoch,SqliteTransaction? transaction=null)
    {
        var checkpoint=store.IdentityAt(source.RelativePath,transaction);
        // A checkpoint counts only if root, version, hash and epoch all match. A "directory:"
        // identity counts only for an empty marker.
        if(checkpoint is null||checkpoint.RootIdentity!=_rootIdentity||!RootMatches()
            ||checkpoint.Version!=source.Version||!HashEquals(checkpoint.Hash,source.LastSyncedHash)||checkpoint.AuthorizationEpoch!=epoch
            ||(checkpoint.Identity.StartsWith("directory:",StringComparison.Ordinal)
                &&(!DirectoryMarkerPolicy.IsMarkerPath(source.RelativePath)||!HashEquals(source.LastSyncedHash,DirectoryMarkerPolicy.EmptyMarkerHash))))return null;
        return checkpoint.Identity;
    }
    string? ChildIdentity(DurableRenameIntentStore store,RenameIntent parent,LocalStateEntry source,SqliteTransaction? transaction)
    {
        // Exact-match, NOT the name-suffix test: only the wrapper's own marker falls
        // back to the DIRECTORY proof; every ordinary child records per-object identity.
        string expectedMarker=parent.OldPath+"/.vellator.dir";
        if(source.RelativePath==expectedMarker&&HashEquals(source.LastSyncedHash,DirectoryMarkerPolicy.EmptyMarkerHash)
            &&parent.FileIdentity is not null&&RootMatches())
            return CheckpointIdentity(store,source,parent.AuthorizationEpoch,transaction)??("directory:"+parent.FileIdentity);
        return CheckpointIdentity(store,source,parent.AuthorizationEpoch,transaction);
    }
    bool RecoverySourcePresent(string oldPath,string newPath)
    {
        if(!RemoteRenameApplication.IsCaseOnlyRename(oldPath,newPath))return PathExists(oldPath);
        // A case-only pair in different folders cannot be an in-place respelling, so the source is
        // treated as present.
        if(!string.Equals(Path.GetDirectoryName(oldPath),Path.GetDirectoryName(newPath),StringComparison.Ordinal))return true;
        if(!PathExists(oldPath))return false;
        // When the old spelling resolves, the actual on-disk name of the new path decides whether
        // the old spelling is a separate object or the same entry.
        return ReadExternalState(()=>CaseAliasRespelling.OldSpellingCouldStillExist(Path.GetFileName(newPath),
            CaseAliasRespelling.ReadActualFileName(FullPath(newPath))));
    }
    bool FilePresent(string path){var attributes=ExistingAttributes(path);return attributes.HasValue&&(attributes.Value&FileAttributes.Directory)==0;}
    LocalStateEntry? ReadState(string path)=>ReadExternalState(()=>_environment.ReadState(path));
    IReadOnlyList<LocalStateEntry> ReadStatePage(string prefix,string after,int size)=>ReadExternalState(()=>_environment.ReadStatePage(prefix,after,size));
    bool IsQuarantined(string path)=>ReadExternalState(()=>_environment.IsQuarantined(path));
    T? WithStore<T>(Func<DurableRenameIntentStore,T> action,T fallback,Action<DurableRenameIntentStore>? sourceUnavailable=null)
    {
        // While storage is in backoff, every caller gets its fallback value without touching
        // SQLite. Fallbacks are chosen to fail closed; for example, CanPublishLocked falls back to
        // true only because it is already gated on _ready.
        if(_disposed||(_storageUnavailable&&_now()<_retryStorageAt))return fallback;
        try{
            _store??=new DurableRenameIntentStore(_databasePath,_scope,_now(),ReservationLifetime);
            // A success clears the storage flag, but notice and failure counters are reset only
            // after a full minute of continuous health. This keeps a flapping database from
            // re-announcing itself on every recovery.
            var result=action(_store);_storageUnavailable=false;_sourceStateHealthySince??=_now();
            if(_now()-_sourceStateHealthySince.Value>=TimeSpan.FromMinutes(1))_sourceStateNoticeOpen=false;
            _storageHealthySince??=_now();if(_now()-_storageHealthySince.Value>=TimeSpan.FromMinutes(1)){_storageFailures=0;_storageNoticeOpen=false;}return result;
        }
        catch(SourceStateUnavailableException sourceState)
        {
            // The optional sourceUnavailable callback lets a caller reschedule the item that
            // failed, as ExpandPending does with Retry. A storage failure inside that callback is
            // handled as a storage outage, not re-thrown.
            try{if(_store!=null&&sourceUnavailable!=null)sourceUnavailable(_store);}
            catch(Exception ex)when(IsStorageFailure(ex)){StorageUnavailable(ex);}
            SourceStateUnavailable(sourceState);return fallback;
        }
        catch(Exception ex)when(IsStorageFailure(ex)){StorageUnavailable(ex);return fallback;}
    }
    void WithStore(Action<DurableRenameIntentStore> action)
        =>WithStore(store=>{action(store);return true;},false);
    void SourceStateUnavailable(SourceStateUnavailableException ex)
    {
        // Clearing the healthy timestamp restarts the one-minute quiet period before this notice
        // can be raised again.
        _sourceStateHealthySince=null;if(_sourceStateNoticeOpen)return;_sourceStateNoticeOpen=true;
        Report("Rename source/path/hold bookkeeping is temporarily unavailable ("+ex.InnerException!.GetType().Name
            +"); affected work will retry. A healthy intent journal retains its upload fences and other items may continue.","rename-intent-source-state-unavailable");
    }
    void StorageUnavailable(Exception ex)
    {
        // The store is disposed and cleared, so the next WithStore after the backoff reopens a new
        // store instead of reusing a broken connection.
        _storageUnavailable=true;_storageHealthySince=null;_store?.Dispose();_store=null;_storageFailures=Math.Min(_storageFailures+1,6);
        // The backoff doubles with each consecutive storage failure and stops at 30 seconds.
        // Failures 1 through 6 wait 1, 2, 4, 8, 16 and 30 seconds. The counter is clamped at 6, so
        // the shift never goes past 1<<5.
        _retryStorageAt=_now()+TimeSpan.FromSeconds(Math.Min(30,1<<(_storageFailures-1)));
        if(_storageNoticeOpen)return;_storageNoticeOpen=true;
        Report("Rename bookkeeping is temporarily unavailable ("+ex.GetType().Name+"); additive sharing remains possible and bookkeeping retries with bounded backoff. Existing files and the database are kept.","rename-intent-store-unavailable");
    }
    /// <summary>
    /// A failing notice sink falls back to stderr. If that also fails, the error is swallowed so
    /// that reporting never breaks bookkeeping.
    /// </summary>
    void Report(string message,string fingerprint){try{_notice(message,fingerprint);}catch(Exception notice){try{Console.Error.WriteLine("[sync][NOTICE][RENAME-ATTENTION] "+message+" (diagnostics: "+notice.GetType().Name+")");}catch{}}}
    static bool IsStorageFailure(Exception ex)=>ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or InvalidDataException;
    /// <summary>
    /// Setting _disposed under the gate makes every later WithStore return its fallback.
    /// </summary>
    public void Dispose(){lock(_gate){_disposed=true;_store?.Dispose();}}
}
