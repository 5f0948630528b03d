/*
 * Two plain records carry device grant data: a mutation result naming join request, target device,
 * grant epoch and key set hash, and a bare state.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardDeviceGrantMutationDto(
    string Status,
    string JoinRequestId,
    string TargetDeviceId,
    ulong GrantEpoch,
    string KeySetHash);

internal sealed record ContactClipboardDeviceGrantStateDto(string State);
