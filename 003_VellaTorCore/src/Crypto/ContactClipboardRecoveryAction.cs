/*
 * Clipboard recovery actions numbered one to four; the default zero matches no member.
 */
namespace VellaTor.Core.Crypto;

public enum ContactClipboardRecoveryAction
{
    ResumePreparation = 1,
    ReportUnknown = 2,
    RetryAcknowledgement = 3,
    Complete = 4
}
