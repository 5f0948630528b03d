/*
 * Keeps the send view's code-driven text and upload progress current as the view is attached,
 * detached, shown or hidden. Culture-change notifications reach it only while it is attached to
 * the visual tree, and the upload progress is redrawn on attach and whenever the view becomes
 * visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// View for sending files.
/// </summary>
public partial class SendView : UserControl
{
    #region Event Handlers

    private void OnSecurityReviewVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        // Any other property change is ignored.
        if (change.Property == IsVisibleProperty)
        {
            SyncSecurityReviewButton();
        }
    }

    /// <summary>
    /// Re-subscribes to culture changes when attached, removing any earlier
    /// subscription first so the handler is never registered twice.
    /// </summary>
    private void OnAttachedToVisualTreeForLocalization(object? sender, VisualTreeAttachmentEventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
        Loc.Instance.CultureChanged += RelocalizeCodeDrivenText;
        RenderFileUploadProgress();
    }

    private void OnDetachedFromVisualTreeForLocalization(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The singleton's event keeps a reference to this handler, so removing it here stops a
        // detached view from relocalizing.
        Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
    }

    private void OnViewVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Hiding the view skips the redraw.
        if (e.Property == IsVisibleProperty && IsVisible)
        {
            RenderFileUploadProgress();
        }
    }

    #endregion

    #region Share Links

    private bool IsActiveShareLink(ShareLinkSummaryViewModel link)
    {
        // Ordinal comparison is exact and case-sensitive, and a null link id matches only a null
        // active id.
        return string.Equals(link.Id, _activeShareLinkId, StringComparison.Ordinal);
    }

    #endregion
}
