namespace VellaTor.Agent;

/// <summary>
/// The queued operation a request is sent for, so the send can be attributed to that operation's
/// upload identity (its dispatch history) before it leaves the agent.
/// </summary>
internal readonly record struct UploadOperationAttempt<TEntry>(TEntry Entry);
