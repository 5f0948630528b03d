using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Sentry;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Outcome of receiving one batch: a receipt when it succeeded, otherwise an error message.
/// </summary>
internal sealed record ManualTransferBatchReceiveV2Result(
    ReceivedBatchRecordV2? Receipt,
    string Error);
