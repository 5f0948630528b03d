// Trial placeholder (mw branch only): delete when the real OwedMergeOutcome is written.
namespace VellaTor.Launcher.Cross.Services;

internal static partial class AccountLocalStoreCustody
{
    internal sealed class OwedMergeOutcome { }
}
