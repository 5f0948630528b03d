/*
 * Pairs an optional received contact batch receipt with an optional error message.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Error defaults to null, so construction can pass only a receipt.
/// </summary>
internal sealed record ContactBatchReceiveResult(
    ReceivedContactBatchRecord? Receipt,
    string? Error = null);
