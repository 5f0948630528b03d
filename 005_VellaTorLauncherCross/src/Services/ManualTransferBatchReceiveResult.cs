/*
 * Immutable positional record that bundles two flags, a batch identifier, folder path, sender
 * label, received and expected counts, and an error string.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Record equality compares all eight values, and the positional syntax also generates a
/// deconstructor.
/// </summary>
internal sealed record ManualTransferBatchReceiveResult(
    bool Completed,
    bool NewlyMaterialized,
    string BatchId,
    string FolderPath,
    string SenderLabel,
    int ReceivedCount,
    int ExpectedCount,
    string Error);
