namespace VellaTor.Core.Localization;

/// <param name="RightToLeft">Language requires a right-to-left layout.</param>
public sealed record LanguageInfo(string Code, string Name, string NativeName, bool RightToLeft);
