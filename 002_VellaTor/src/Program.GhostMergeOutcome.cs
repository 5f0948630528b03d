/*
 * Holds the result of a merge as a record pairing a Merged flag with the retired folder mappings,
 * plus one shared result for when nothing merged.
 */
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using VellaTor.Server;
using Npgsql;
using Microsoft.Extensions.Primitives;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Storage;

internal partial class Program
{
}
internal sealed record GhostMergeOutcome(bool Merged, IReadOnlyList<RetiredFolderMapping> RetiredFolders)
{
    /// <summary>
    /// Shared no-merge result: RetiredFolders is an empty array rather than null, so callers can
    /// enumerate it without checking.
    /// </summary>
    public static readonly GhostMergeOutcome NotMerged = new(false, Array.Empty<RetiredFolderMapping>());
}
