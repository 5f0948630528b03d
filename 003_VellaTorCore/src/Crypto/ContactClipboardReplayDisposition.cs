/*
 * Replay dispositions; New is zero, so an unset value reads as New.
 */
namespace VellaTor.Core.Crypto;

public enum ContactClipboardReplayDisposition
{
    New = 0,
    Idempotent = 1,
    Conflict = 2
}
