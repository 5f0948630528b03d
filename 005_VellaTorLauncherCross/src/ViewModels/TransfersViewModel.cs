/*
 * Mirrors a transfer queue for binding: Active and Recent are the queue's own collections, and the
 * two counts are copied at construction and refreshed on each CountsChanged event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public partial class TransfersViewModel : ObservableObject
{
    private readonly ITransferQueue _queue;
    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _recentCount;

    public ReadOnlyObservableCollection<TransferViewModel> Active => _queue.Active;
    public ReadOnlyObservableCollection<TransferViewModel> Recent => _queue.Recent;

    public TransfersViewModel() : this(ServiceLocator.Get<ITransferQueue>())
    {
    }

    public TransfersViewModel(ITransferQueue queue)
    {
        _queue = queue;
        _activeCount = queue.ActiveCount;
        _recentCount = queue.RecentCount;
        // Both counts are re-read on every event, whichever one moved.
        _queue.CountsChanged += (_, _) =>
        {
            ActiveCount = _queue.ActiveCount;
            RecentCount = _queue.RecentCount;
        };
    }
}
