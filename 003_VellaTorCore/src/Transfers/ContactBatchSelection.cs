/*
 * Describes a sender-to-receiver batch selection, checks it, and derives canonical bytes and a
 * SHA-256 identity from it. CanonicalBytes runs Validate first, then writes the header fields in a
 * fixed order, followed by each item's own canonical bytes. Identity hashes that output, so
 * reordering or re-encoding any field changes the identity.
 */
namespace VellaTor.Core.Transfers;

using Crypto;
using System.Security.Cryptography;

public sealed record ContactBatchSelection(
    int Version,string Relay,string ClientBatchId,
    string SenderAccount,string SenderKeyId,string SenderKeyHash,long SenderEpoch,
    string ReceiverAccount,string ReceiverKeyId,string ReceiverKeyHash,long ReceiverEpoch,string ReceiverPublicHash,
    long RelationshipPermissionGeneration,long CreatedAt,long ExpiresAt,
    int ItemCount,IReadOnlyList<ContactBatchSelectionItem> Items)
{
 public void Validate(){
  ManualContactBatchProtocol.Require(Version==2,"manual_e2e_version_unsupported");
  ManualContactBatchProtocol.RequireRelay(Relay);
  ManualTransferE2eProtocol.Id(ClientBatchId);
  ManualTransferE2eProtocol.Participant(SenderAccount);ManualTransferE2eProtocol.Participant(ReceiverAccount);
  ManualTransferE2eProtocol.Participant(SenderKeyId);ManualTransferE2eProtocol.Participant(ReceiverKeyId);
  ManualTransferE2eProtocol.HashBytes(SenderKeyHash);ManualTransferE2eProtocol.HashBytes(ReceiverKeyHash);ManualTransferE2eProtocol.HashBytes(ReceiverPublicHash);
  // The two accounts must differ, and both epochs and the permission generation must be at least
  // 1.
  ManualContactBatchProtocol.Require(SenderAccount!=ReceiverAccount&&SenderEpoch>0&&ReceiverEpoch>0&&RelationshipPermissionGeneration>0,"manual_e2e_recipient_invalid");
  ManualContactBatchProtocol.Lifetime(CreatedAt,ExpiresAt);
  // A batch holds 2 to 100 items, and the declared count must match the list: ItemCount 3 with two
  // items fails.
  ManualContactBatchProtocol.Require(ItemCount is>=2 and<=100&&Items is not null&&Items.Count==ItemCount,"manual_e2e_batch_invalid");
  var ids=new HashSet<string>(StringComparer.Ordinal);long total=0;
  // Positions must match indexes 0, 1, 2 and so on, with no repeated ClientTransferId under
  // ordinal comparison. Each item's CanonicalBytes result is dropped here and only its checks run;
  // the checked sum throws on overflow rather than wrapping.
  for(int i=0;i<Items.Count;i++){var item=Items[i];ManualContactBatchProtocol.Require(item is not null&&item.Index==i&&ids.Add(item.ClientTransferId),"manual_e2e_batch_invalid");item.CanonicalBytes();total=checked(total+item.WireLength);}
  // 2147483648 is 2^31, so all items' wire lengths together may reach 2 GiB.
  ManualContactBatchProtocol.Require(total<=2147483648L,"manual_e2e_batch_limit_exceeded");
 }
 public byte[] CanonicalBytes(){Validate();var parts=new List<byte[]>{
  ContactClipboardCanonical.U32((uint)Version),ContactClipboardCanonical.Text(Relay),ContactClipboardCanonical.Text(ClientBatchId),
  ContactClipboardCanonical.Text(SenderAccount),ContactClipboardCanonical.Text(SenderKeyId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(SenderKeyHash)),ContactClipboardCanonical.U64((ulong)SenderEpoch),
  ContactClipboardCanonical.Text(ReceiverAccount),ContactClipboardCanonical.Text(ReceiverKeyId),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ReceiverKeyHash)),ContactClipboardCanonical.U64((ulong)ReceiverEpoch),ContactClipboardCanonical.Bytes(ManualTransferE2eProtocol.HashBytes(ReceiverPublicHash)),ContactClipboardCanonical.U64((ulong)RelationshipPermissionGeneration),
  ContactClipboardCanonical.U64((ulong)CreatedAt),ContactClipboardCanonical.U64((ulong)ExpiresAt),ContactClipboardCanonical.U32((uint)ItemCount),ContactClipboardCanonical.U32((uint)Items.Count)};
  // Each item is wrapped through Bytes, and the items follow the header in list order.
  parts.AddRange(Items.Select(item=>ContactClipboardCanonical.Bytes(item.CanonicalBytes())));return ManualContactBatchProtocol.Encode("batch-selection",parts.ToArray());}
 public string Identity()=>ManualTransferE2eProtocol.Hex(SHA256.HashData(CanonicalBytes()));
}
