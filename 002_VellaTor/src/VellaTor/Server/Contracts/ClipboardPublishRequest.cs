namespace VellaTor.Server.Contracts;

// `Text` is optional for the new encrypted path (clients send
// `text = ""` plus the `payload` blob); required only when
// `Encrypted == false`. Kept nullable here rather than via `required` so
// the deserializer doesn't reject the new all-null-text shape.
internal sealed record ClipboardPublishRequest(
	string? Text,
	string? OriginPlatform,
	string? OriginDeviceId,
	string? ContentType,
	string? PayloadBase64,
	bool? Encrypted = null,
	string? ClientEventId = null,
	int? KeyVersion = null,
	IReadOnlyList<string>? RecipientDeviceIds = null,
	bool? SaveToHistory = null);
