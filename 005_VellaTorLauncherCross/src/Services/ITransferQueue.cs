/*
 * Observable active and recent transfers with their counts. CountsChanged signals a count change,
 * and transfers are enqueued by target device and file path and cancelled by id.
 */
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

public interface ITransferQueue
{
    System.Collections.ObjectModel.ReadOnlyObservableCollection<TransferViewModel> Active { get; }
    System.Collections.ObjectModel.ReadOnlyObservableCollection<TransferViewModel> Recent { get; }
    int ActiveCount { get; }
    int RecentCount { get; }
    event EventHandler? CountsChanged;
    Task EnqueueAsync(string targetDeviceId, string filePath);
    Task CancelAsync(string transferId);
}
