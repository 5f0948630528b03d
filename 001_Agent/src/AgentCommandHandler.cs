/*
 * Records for a list of pending agent commands, each carrying its payload as raw JSON text.
 */
using System.Net.Http.Json;
using VellaTor.Core.Invites;
using VellaTor.Core.Sync;

internal sealed record AgentCommandPendingResponse(List<AgentCommandPendingItem> Commands);
internal sealed record AgentCommandPendingItem(string CommandId, string Type, string PayloadJson, string UserId, string ExpiresAtUtc);
/// <summary>
/// Shape of an add-folder payload; when omitted, CreateIfMissing defaults to true and WrapSecret to
/// null.
/// </summary>
internal sealed record AddFolderPayload(string InviteId, string InviteSecret, string VirtualPath, string FolderId, string UserId, bool CreateIfMissing = true, string? WrapSecret = null);
