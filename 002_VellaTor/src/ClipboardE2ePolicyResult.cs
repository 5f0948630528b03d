/// <summary>Account-level clipboard E2E flags.</summary>
public sealed record ClipboardE2ePolicyResult(bool UserClipboardE2eEnabled, bool AllEligibleDevicesAdvertiseKey, int UserKeyVersion);
