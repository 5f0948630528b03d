namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A document key a send would wrap for its recipient: which document and under which key epoch.
/// A security evaluation given none checks the contact's keys alone.
/// </summary>
internal sealed record DocumentKeyPlan(string DocumentId, string KeyEpoch);
