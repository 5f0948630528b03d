/*
 * Immutable value record of a file's length, UTC last-write time, optional identity and
 * authorization epoch.
 */
using System.Data.Common;
using System.Net.Http.Headers;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core;

namespace VellaTor.Agent;

/// <summary>
/// Record equality also compares Scope, which defaults to null when omitted.
/// </summary>
internal sealed record FileSnapshot(long Length, DateTime LastWriteTimeUtc, string? Identity, int AuthorizationEpoch, object? Scope = null);
