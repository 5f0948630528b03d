/*
 * Opens the folder of a received batch transfer when its button is clicked, first checking that
 * the folder still matches its published proof, and raises FileNoLongerAvailable when a check or
 * the open fails.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Button = Avalonia.Controls.Button;
using ItemCollection = Avalonia.Controls.ItemCollection;
using System.Threading;
using Control = Avalonia.Controls.Control;
using Brushes = Avalonia.Media.Brushes;
using Avalonia;
using Avalonia.Logging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Templates;
using Avalonia.Media.Immutable;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using QRCoder;
using Size = Avalonia.Size;

namespace VellaTor.Launcher.Cross.Controls;

public partial class TransfersView : UserControl
{
	private async void OpenReceivedBatchFolder(object? sender, RoutedEventArgs e)
	{
		if (sender is Button { DataContext: TransferViewModel transfer } &&
			transfer.CanOpenBatchFolder &&
			transfer.BatchFolderProof is { } folderProof)
		{
			var materialization = await ReceivedTransferMaterialization
				.MatchesPublishedBatchFolderAsync(folderProof, CancellationToken.None);
			// The await above can finish after the transfer left the list or got a new proof; such
			// stale results are dropped without any event.
			if (_allTransfers?.Contains(transfer) == true &&
				ReferenceEquals(transfer.BatchFolderProof, folderProof))
			{
				// Short-circuiting means FolderOpener.TryOpen runs only after the match check
				// passes and the transfer is still openable.
				if (!materialization || !transfer.CanOpenBatchFolder || !FolderOpener.TryOpen(folderProof.FolderPath))
				{
					FileNoLongerAvailable?.Invoke(this, transfer.Direction);
				}
			}
		}
		else
		{
			// No transfer is known here, so Received is reported as the direction.
			FileNoLongerAvailable?.Invoke(this, TransferDirection.Received);
		}
	}
}
