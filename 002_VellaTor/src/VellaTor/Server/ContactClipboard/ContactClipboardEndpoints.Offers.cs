namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// POST /contact-clipboard/v1/offers: a bound device stages a sealed clipboard offer for a
    /// mutual contact (<see cref="CreateOfferAsync"/>); the route answers 404 while the feature is off.
    /// Then the lists (/offers/incoming, /offers/sent), one offer (/offers/{offerId}), the
    /// recipient's claim, content download and copied receipt, its decline and the sender's
    /// recall (the last two are served even while the feature is off).
    /// </summary>
    internal static WebApplication MapContactClipboardOfferRoutes(this WebApplication app, OfferDependencies dependencies)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(dependencies);
        app.MapPost(Prefix + "/offers", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithOfferDeviceAsync(request, dependencies, requireEnabled: true,
                session => CreateOfferAsync(request, session, dependencies, cancellationToken)));
        app.MapGet(Prefix + "/offers/incoming", (HttpRequest request, CancellationToken cancellationToken) =>
            ListOffersAsync(request, incoming: true, dependencies, cancellationToken));
        app.MapGet(Prefix + "/offers/sent", (HttpRequest request, CancellationToken cancellationToken) =>
            ListOffersAsync(request, incoming: false, dependencies, cancellationToken));
        app.MapGet(Prefix + "/offers/{offerId}", (HttpRequest request, string offerId, CancellationToken cancellationToken) =>
            GetOfferAsync(request, offerId, dependencies, cancellationToken));
        app.MapPost(Prefix + "/offers/{offerId}/claim", (HttpRequest request, string offerId, CancellationToken cancellationToken) =>
            ClaimOfferAsync(request, offerId, dependencies, cancellationToken));
        app.MapGet(Prefix + "/offers/{offerId}/content", (HttpRequest request, string offerId, CancellationToken cancellationToken) =>
            GetOfferContentAsync(request, offerId, dependencies, cancellationToken));
        app.MapPost(Prefix + "/offers/{offerId}/copied", (HttpRequest request, string offerId, CancellationToken cancellationToken) =>
            MarkOfferCopiedAsync(request, offerId, dependencies, cancellationToken));
        app.MapPost(Prefix + "/offers/{offerId}/decline", (HttpRequest request, string offerId, CancellationToken cancellationToken) =>
            PendingTransitionAsync(request, offerId, recall: false, dependencies, cancellationToken));
        app.MapPost(Prefix + "/offers/{offerId}/recall", (HttpRequest request, string offerId, CancellationToken cancellationToken) =>
            PendingTransitionAsync(request, offerId, recall: true, dependencies, cancellationToken));
        return app;
    }
}
