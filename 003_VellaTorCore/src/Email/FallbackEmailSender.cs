namespace VellaTor.Core.Email;

/// <summary>
/// Two delivery paths. Normally the primary sends; when it fails the message goes through the
/// secondary and the primary is skipped for a cooldown. In mirror mode both paths send every
/// message and one success is enough. Recipients in the direct-path domains always go through
/// the secondary.
/// </summary>
public sealed class FallbackEmailSender : IEmailSender
{
    private readonly IEmailSender _primary;
    private readonly IEmailSender _fallback;
    private readonly TimeSpan _cooldown;
    private readonly Action<string> _log;
    private readonly TimeProvider _time;
    private readonly bool _mirror;
    private readonly string _primaryLabel;
    private readonly string _fallbackLabel;
    private readonly HashSet<string> _directDomains;
    private long _primaryBlockedUntilTicks;

    public FallbackEmailSender(IEmailSender primary, IEmailSender fallback, TimeSpan cooldown, Action<string> logSink,
        TimeProvider? timeProvider = null, bool mirror = false, string primaryLabel = "[primary]",
        string fallbackLabel = "[secondary]", IReadOnlyCollection<string>? directFallbackDomains = null)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(logSink);
        _primary = primary;
        _fallback = fallback;
        _cooldown = cooldown < TimeSpan.Zero ? TimeSpan.Zero : cooldown;
        _log = logSink;
        _time = timeProvider ?? TimeProvider.System;
        _mirror = mirror;
        _primaryLabel = primaryLabel;
        _fallbackLabel = fallbackLabel;
        _directDomains = new HashSet<string>(directFallbackDomains ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    public async Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_directDomains.Contains(DomainOf(message.To)))
        {
            await _fallback.SendAsync(message, cancellationToken).ConfigureAwait(false);
            _log($"{_fallbackLabel} sent (direct-path domain)");
            return;
        }

        if (_mirror)
        {
            await MirrorAsync(message, cancellationToken).ConfigureAwait(false);
            return;
        }

        var now = _time.GetUtcNow().UtcTicks;
        if (now < Interlocked.Read(ref _primaryBlockedUntilTicks))
        {
            await _fallback.SendAsync(message, cancellationToken).ConfigureAwait(false);
            _log($"{_fallbackLabel} sent ({_primaryLabel} cooling down)");
            return;
        }

        try
        {
            await _primary.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception primaryError) when (!cancellationToken.IsCancellationRequested)
        {
            Interlocked.Exchange(ref _primaryBlockedUntilTicks, (_time.GetUtcNow() + _cooldown).UtcTicks);
            _log($"{_primaryLabel} failed ({primaryError.GetType().Name}: {primaryError.Message}); trying {_fallbackLabel}");
            try
            {
                await _fallback.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception fallbackError) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AggregateException("Both e-mail paths failed.", primaryError, fallbackError);
            }
            _log($"{_fallbackLabel} sent after {_primaryLabel} failure");
        }
    }

    private async Task MirrorAsync(EmailMessage message, CancellationToken cancellationToken)
    {
        var primary = _primary.SendAsync(message, cancellationToken);
        var fallback = _fallback.SendAsync(message, cancellationToken);
        try { await Task.WhenAll(primary, fallback).ConfigureAwait(false); }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
        }
        if (primary.IsCompletedSuccessfully || fallback.IsCompletedSuccessfully)
        {
            if (!primary.IsCompletedSuccessfully) _log($"{_primaryLabel} failed in mirror mode; {_fallbackLabel} delivered");
            if (!fallback.IsCompletedSuccessfully) _log($"{_fallbackLabel} failed in mirror mode; {_primaryLabel} delivered");
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();
        throw new AggregateException("Both e-mail paths failed.",
            primary.Exception?.InnerException ?? new InvalidOperationException(_primaryLabel),
            fallback.Exception?.InnerException ?? new InvalidOperationException(_fallbackLabel));
    }

    private static string DomainOf(string address)
    {
        var at = address.LastIndexOf('@');
        return at < 0 ? string.Empty : address[(at + 1)..].Trim().TrimEnd('.');
    }
}
