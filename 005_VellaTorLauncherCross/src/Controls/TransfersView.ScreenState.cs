using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The Transfers page's screen state as the host reduces it from its sources: the state banner,
/// and whether the page has settled once (shown real content or a real empty state) for the
/// current account, after which a reload only shows the quiet refreshing text.
/// </summary>
public partial class TransfersView
{
    private TransfersState _screenState = TransfersState.Loading;
    private bool _settledForAccount;

    /// <summary>The state last applied.</summary>
    public TransfersState ScreenState => _screenState;

    public void SetScreenState(TransfersState state)
    {
        _screenState = state;
        if (state is TransfersState.Populated or TransfersState.Empty)
            _settledForAccount = true;

        TransfersRefreshingText.IsVisible = state == TransfersState.Loading && _settledForAccount;
        switch (state)
        {
            case TransfersState.Loading when !_settledForAccount:
                ShowStateBanner("loading", Loc.T("Transfers_Loading_Title"));
                break;
            case TransfersState.Unauthenticated:
                ShowStateBanner("paused", Loc.T("Transfers_Locked"));
                break;
            case TransfersState.Partial:
                ShowStateBanner("info", Loc.T("Transfers_Status_LastKnown"));
                break;
            case TransfersState.Error:
                ShowStateBanner("error", Loc.T("Main_CannotReachServer"));
                break;
            default:
                ShowStateBanner(null, null);
                break;
        }

        // Before the page settled, "nothing yet" is not known to be true: the first-use empty
        // state waits for a real Empty.
        if (!_settledForAccount || state == TransfersState.Unauthenticated)
            TransfersEmptyState.IsVisible = false;
        else
            UpdateEmptyStates(FilteredTransfers().Count);
    }

    /// <summary>
    /// A new account's page has not settled yet: its first load shows the loading banner again,
    /// not the previous account's quiet refresh.
    /// </summary>
    public void ResetSettledForAccountChange()
    {
        _settledForAccount = false;
        _screenState = TransfersState.Loading;
    }

    private void ShowStateBanner(string? kind, string? title)
    {
        TransfersStateBanner.BannerKind = kind;
        TransfersStateBanner.Title = title;
        TransfersStateBanner.IsVisible = kind is not null;
    }
}
