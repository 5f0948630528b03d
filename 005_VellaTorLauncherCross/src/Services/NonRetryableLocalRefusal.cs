namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A refusal this device raised itself (its key store, its own key) that retrying the same request
/// cannot cure; carries the refusal code.
/// </summary>
internal sealed record NonRetryableLocalRefusal(string Code);
