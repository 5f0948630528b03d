/*
 * Moves manual contact batches into terminal states inside the caller's connection and
 * transaction. Expiry, pair invalidation and owner invalidation all go through TerminalizeAsync,
 * which locks a batch, moves its open slots, updates the header and resyncs the lookup. Owner
 * invalidation also deletes capability rows. Rehoming runs owner invalidation for one or both
 * accounts, and the caller commits or rolls back everything.
 */
using System.Data;

using System.Data.Common;

using VellaTor.Core.Data;



namespace VellaTor.Server.Transfers;



static class ManualContactBatchLifecycle

{

    internal static async Task ExpireAsync(DbConnection db,DbTransaction tx,string id,DateTimeOffset now,CancellationToken ct=default)

    {

        // The lock is taken before the header is read, so the expiry check and any write after it
        // happen under that lock.
        await ManualContactBatchStore.LockAsync(db,tx,id,ct);

        var h=await ManualContactBatchStore.ReadHeaderAsync(db,tx,id,ct);

        // Both conditions must hold: an "offered" batch past its deadline becomes expired/expired,
        // while one in any other status is left alone.
        if(DateTimeOffset.Parse(h.Expires)<=now&&h.Status is "preparing" or "offered" or "accepted")

            await TerminalizeAsync(db,tx,id,"expired","expired",now,ct);

    }



    internal static async Task TerminalizeAsync(DbConnection db,DbTransaction tx,string id,string parentState,

        string slotState,DateTimeOffset now,CancellationToken ct=default)

    {

        await ManualContactBatchStore.LockAsync(db,tx,id,ct);

        // Indices are gathered first, so the reader is disposed before the slot updates run on the
        // same connection.
        var indices=new List<int>();

        await using(var query=ManualTransferBatchSlotStore.Command(db,tx,"SELECT item_index FROM manual_contact_batch_slots WHERE batch_id=@id AND state IN ('reserved','available') ORDER BY item_index;",

            ManualTransferBatchSlotStore.Text("@id",id)))

        {

            await using(var reader=await query.ExecuteReaderAsync(ct))

            while(await reader.ReadAsync(ct))indices.Add(reader.GetI32(0));

        }

        foreach(var index in indices)await ManualContactBatchStore.TransitionSlotAsync(db,tx,id,index,slotState,now,ct);

        // The status filter keeps already-terminal headers and their revision unchanged, but the
        // slot transitions above still ran for them.
        await using(var query=ManualTransferBatchSlotStore.Command(db,tx,"UPDATE manual_contact_batches SET status=@state,revision=revision+1 WHERE batch_id=@id\n    AND status IN ('preparing','offered','accepted');",

            ManualTransferBatchSlotStore.Text("@state",parentState),ManualTransferBatchSlotStore.Text("@id",id)))

            await query.ExecuteNonQueryAsync(ct);

        await ManualContactBatchStore.SyncLookupAsync(db,tx,id,ct);

    }



    internal static async Task InvalidatePairAsync(DbConnection db,DbTransaction tx,string first,string second,

        DateTimeOffset now,CancellationToken ct=default)

    {

        var ids=new List<string>();

        await using(var query=ManualTransferBatchSlotStore.Command(db,tx,"SELECT batch_id FROM manual_contact_batches\nWHERE (sender_user_id=@first AND recipient_user_id=@second)\n    OR (sender_user_id=@second AND recipient_user_id=@first)\nORDER BY batch_id;",

            ManualTransferBatchSlotStore.Text("@first",first),ManualTransferBatchSlotStore.Text("@second",second)))

        {

            await using(var reader=await query.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))ids.Add(reader.GetString(0));

        }

        // Matching either direction catches every batch between the two users, which become
        // invalidated with slots withdrawn.
        foreach(var id in ids)

            await TerminalizeAsync(db,tx,id,"invalidated","withdrawn",now,ct);

    }



    internal static async Task InvalidateOwnerAsync(DbConnection db,DbTransaction tx,string owner,

        DateTimeOffset now,bool ownedOnly=false,CancellationToken ct=default)

    {

        var ids=new List<string>();

        // With ownedOnly false, @owned is 0 and received batches match too; with true, only sent
        // batches match.
        await using(var query=ManualTransferBatchSlotStore.Command(db,tx,"SELECT batch_id FROM manual_contact_batches WHERE sender_user_id=@owner OR (@owned=0 AND recipient_user_id=@owner)\nORDER BY batch_id;",

            ManualTransferBatchSlotStore.Text("@owner",owner),ManualTransferBatchSlotStore.Number("@owned",ownedOnly?1:0)))

        {

            await using(var reader=await query.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))ids.Add(reader.GetString(0));

        }

        foreach(var id in ids)

            await TerminalizeAsync(db,tx,id,"invalidated","withdrawn",now,ct);

        // Capabilities are deleted whatever ownedOnly is.
        await using var capabilities=ManualTransferBatchSlotStore.Command(db,tx,

            "DELETE FROM manual_contact_batch_capabilities WHERE owner_user_id=@owner;",

            ManualTransferBatchSlotStore.Text("@owner",owner));

        await capabilities.ExecuteNonQueryAsync(ct);

    }



    internal static async Task RehomeAccountAsync(DbConnection db,DbTransaction tx,string previous,string current,

        bool accountSetKept=false)

    {

        // Each call takes its own UtcNow and passes no cancellation token; a true accountSetKept
        // skips the current account.
        await InvalidateOwnerAsync(db,tx,previous,DateTimeOffset.UtcNow);

        if(!accountSetKept)await InvalidateOwnerAsync(db,tx,current,DateTimeOffset.UtcNow);

    }

}
