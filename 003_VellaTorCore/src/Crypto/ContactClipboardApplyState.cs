/*
 * Clipboard apply states numbered one to five in declared order; zero is unnamed.
 */
namespace VellaTor.Core.Crypto;

public enum ContactClipboardApplyState
{
    Claimed = 1,
    Ready = 2,
    WriteStarted = 3,
    Applied = 4,
    Acked = 5
}
