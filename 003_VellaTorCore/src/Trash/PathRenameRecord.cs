using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Trash;

/// <summary>
/// One recorded live rename or move: an internal object that existed at
/// <paramref name="OldRelativePath"/> and now exists at
/// <paramref name="NewRelativePath"/>. Ids are supplied by the caller.
/// </summary>
public sealed record PathRenameRecord(
    string Id,
    string OldRelativePath,
    string NewRelativePath,
    string ContentHash,
    int? ServerVersion,
    string AuthorLabel,
    string AuthorScope,
    string ActorLabel,
    string ActorScope,
    DateTimeOffset RenamedAtUtc);
