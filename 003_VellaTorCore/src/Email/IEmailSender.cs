namespace VellaTor.Core.Email;

/// <summary>
/// Seam for delivering a prepared <see cref="EmailMessage"/>.
/// </summary>
public interface IEmailSender
{
    /// <summary>
    /// Delivers <paramref name="message"/>.
    /// </summary>
    Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
}
