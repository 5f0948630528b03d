/*
 * Holds an apply attempt's id and an optional claim deadline in Unix milliseconds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardClaimProjection(
    string ApplyAttemptId,
    ulong? ClaimDeadlineUnixMs);
