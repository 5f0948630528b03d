using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Two kinds only; a new kind needs handling wherever these are switched on.
/// </summary>
public enum AttentionKind
{
    ActionRequired,
    NewInformation,
}

/// <summary>
/// Both members report failure through a bool instead of throwing, so callers must check the
/// result.
/// </summary>
internal interface IAttentionJournal
{
    bool TryLoad(out AttentionSnapshot snapshot);
    bool TrySave(AttentionSnapshot snapshot);
}
