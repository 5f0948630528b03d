/*
 * Immutable batch of file records with cursor-API flag and next cursor.
 */
using VellaTor.Core;

namespace VellaTor.Agent;

internal sealed record SyncBatch(IReadOnlyList<ServerFileRecord> Files, bool UsedCursorApi, long NextCursor, long ResetEpoch = 0);
