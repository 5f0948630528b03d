namespace VellaTor.Core.Auth;

/// <summary>Body of a device rename: the new display name.</summary>
public sealed record DeviceRenameRequest(string? Name = null);
