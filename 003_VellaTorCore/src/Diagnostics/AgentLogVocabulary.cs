using System.Collections.Frozen;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// The words of the agent's own <c>[sync]</c>/<c>[browse]</c> log templates. A letter run found
/// here is template text, not user data, so the line allowlist may keep it; anything else is
/// redacted. Compared without regard to case. Extend it together with new agent log lines.
/// </summary>
internal static class AgentLogVocabulary
{
    public static readonly FrozenSet<string> Words = new[]
    {
        "accepts", "access", "ack", "acknowledgement", "acquired", "acquisition", "action", "actual", "add",
        "additive", "adopted", "after", "age", "agent", "alive", "already", "an", "and", "announced",
        "another", "applied", "artifact", "artifacts", "as", "at", "attention", "audit", "auth", "authored",
        "authorization", "available", "back", "background", "backoff", "backpressure", "bare", "base",
        "batch", "be", "big", "blob", "blocked", "body", "bound", "browse", "budget", "buffer", "by", "byte",
        "bytes", "came", "canceled", "capture", "case", "cause", "change", "changed", "check", "checked",
        "chunk", "chunks", "ciphertext", "cleanup", "cleared", "closed", "committed", "complete",
        "completion", "computation", "computed", "confirmed", "conflict", "contamination", "content",
        "continues", "copy", "corrected", "could", "count", "create", "created", "creation", "current",
        "cycle", "db", "declares", "deferred", "deferring", "delayed", "delete", "deleted", "delta",
        "detection", "device", "devices", "diagnostics", "did", "dir", "directional", "directory", "disk",
        "dispatch", "done", "donor", "download", "downloaded", "duplicate", "durable", "during", "encrypted",
        "encrypting", "ended", "entries", "entry", "error", "exceeds", "existing", "exit", "expected",
        "expired", "failed", "failure", "fallback", "false", "fan", "fatal", "fences", "file", "files",
        "filesize", "final", "finalization", "finish", "floor", "folder", "for", "forcing", "form", "fresh",
        "freshly", "from", "full", "gate", "gave", "gc", "gone", "graceful", "hasfile", "hashes",
        "hassession", "healthy", "held", "history", "hold", "holding", "http", "id", "identity", "ignored",
        "immediately", "important", "in", "inbound", "incompatible", "incomplete", "inspected", "instance",
        "instead", "intent", "internal", "is", "iskeyed", "it", "item", "its", "keep", "kept", "key",
        "keyed", "keyedcontenthash", "lan", "lane", "large", "larger", "late", "launcher", "leaving", "left",
        "length", "limit", "link", "listening", "local", "lock", "locked", "logicalcontenthashheader",
        "manifest", "marker", "materialized", "metrics", "missing", "modified", "more", "most", "moved",
        "mutation", "mutations", "name", "namespace", "need", "new", "newer", "next", "no", "not", "nothing",
        "notice", "notification", "notify", "now", "object", "objects", "of", "old", "on", "only",
        "operation", "or", "orphaned", "other", "out", "outbound", "outcome", "outside", "over", "owner",
        "parallel", "partial", "path", "payload", "peers", "pending", "per", "periodic", "persist", "phase",
        "pid", "plan", "poll", "port", "post", "pre", "preserved", "previous", "process", "profile",
        "protected", "provenance", "pull", "quarantine", "quarantined", "queue", "queued", "re", "read",
        "reason", "reauthorized", "receipt", "reclaimed", "recorded", "recover", "recovers", "recovery",
        "refreshed", "refusals", "refused", "registered", "relay", "released", "remain", "remainder",
        "remains", "remote", "removal", "removed", "rename", "renamed", "reopening", "repeated", "request",
        "requested", "requests", "requestsize", "rescan", "resolution", "resolved", "resolving", "restage",
        "restarting", "restore", "result", "resumable", "resume", "resuming", "retained", "retake",
        "retries", "retry", "retrying", "returned", "review", "role", "root", "rotated", "route", "routing",
        "running", "save", "saved", "scan", "sending", "server", "session", "settlement", "shared",
        "sharing", "shutdown", "side", "sign", "signature", "size", "skipped", "small", "something",
        "source", "spelling", "stable", "stage", "staged", "stale", "stalled", "state", "status", "stays",
        "still", "stopping", "storage", "store", "streams", "stuck", "suppressed", "suppression", "swept",
        "sync", "syncing", "tag", "task", "terminal", "than", "the", "this", "to", "too", "trash", "trashid",
        "type", "unavailable", "uncertain", "unchanged", "under", "unreadable", "unsafe", "until",
        "unwritable", "up", "upgrade", "upload", "uploaded", "uploading", "uploads", "usable", "use", "used",
        "using", "valid", "value", "variant", "verified", "wait", "waiting", "was", "watcher", "way", "were",
        "will", "window", "wiresize", "with", "withdrawn", "without", "work", "write", "written", "wrong"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
}
