/*
 * Groups three optional identifiers: relay, account and device.
 */
namespace VellaTor.Launcher.Cross.Services;

public sealed record ClipboardHistoryDeletePreference(string? Relay, string? AccountId, string? DeviceId);
