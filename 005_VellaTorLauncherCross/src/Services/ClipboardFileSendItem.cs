namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One file copied to the clipboard, read for a manual file send; CountdownText is the line shown
/// for it while its transfer counts down (name and size).
/// </summary>
public sealed record ClipboardFileSendItem(string FileName, ClipboardFilePayload Payload, string CountdownText);
