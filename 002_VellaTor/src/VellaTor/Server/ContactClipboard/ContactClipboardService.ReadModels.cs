/*
 * Holds a device key update's outcome: whether it applied, the prior public key, and whether the
 * key changed.
 */
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal sealed record ContactClipboardDeviceKeyUpdateResult(
    bool Updated,
    string? PreviousPublicKey,
    bool KeyChanged);
