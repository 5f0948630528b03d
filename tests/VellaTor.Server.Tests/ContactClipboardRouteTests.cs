/*
 * Drives the contact clipboard relay on a live server started with the contact-clipboard feature
 * on and a public URL on loopback. Accounts are made through the operator routes, with a random
 * Guid as user id that doubles as participant id, and become contacts by creating and consuming a
 * contact-scope invite. Each account then publishes a key set generated for the relay origin and
 * its participant id. An offer is sealed on the client with the sender's keys for the recipient's
 * public set and posted as JSON metadata plus ciphertext. The recipient lists, claims, reads and
 * confirms it with a signed receipt, and the tests check which callers and states each step
 * refuses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.Tests;

/// <summary>
/// Contact clipboard key directory: each account's device publishes its key set
/// (PUT /contact-clipboard/v1/me/keyset) and a contact fetches it
/// (GET /contact-clipboard/v1/contacts/{participantId}/keyset); an account that is no contact
/// gets nothing.
/// </summary>
public sealed class ContactClipboardRouteTests
{
    [Fact]
    public async Task A_contact_fetches_the_published_key_set_and_a_stranger_does_not()
    {
        await using var server = await RunningServer.StartAsync(
            "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        // Key sets are generated for this origin, taken from the client's base address in the
        // normalized form the key-set code uses.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
        var alice = await Account.CreateAsync(server, "alice-desk");
        var bob = await Account.CreateAsync(server, "bob-desk");
        var carol = await Account.CreateAsync(server, "carol-desk");
        // Only Alice and Bob become contacts; Carol stays a stranger to Alice.
        await MakeContactsAsync(server, alice, bob);
        using var aliceKeys = ContactClipboardKeySet.Generate(relay, alice.Participant);

        using var published = await alice.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(aliceKeys.ExportPublic()));
        // The same key set is published a second time with the same body, and the repeat is still
        // expected to give 200.
        using var republished = await alice.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(aliceKeys.ExportPublic()));
        using var own = await alice.SendAsync(server, HttpMethod.Get, "/contact-clipboard/v1/me/keyset");
        // The contacts route takes the participant id in this text form, not the raw user id
        // string.
        var aliceId = ContactClipboardCanonical.ParticipantIdText(alice.Participant);
        using var fetched = await bob.SendAsync(server, HttpMethod.Get, $"/contact-clipboard/v1/contacts/{aliceId}/keyset");
        // Carol is no contact of Alice and is expected to get 404, the same answer as when no key
        // set exists.
        using var stranger = await carol.SendAsync(server, HttpMethod.Get, $"/contact-clipboard/v1/contacts/{aliceId}/keyset");
        // With no bearer and no X-Device-Id header, the request is expected to be refused with
        // 401.
        using var unbound = await server.Client.GetAsync("/contact-clipboard/v1/me/keyset");

        Assert.Equal(HttpStatusCode.OK, published.StatusCode);
        Assert.Equal(HttpStatusCode.OK, republished.StatusCode);
        Assert.Equal(HttpStatusCode.OK, own.StatusCode);
        Assert.Equal(HttpStatusCode.OK, fetched.StatusCode);
        // The dashed "D" form of the key set id is searched for as a substring in both raw bodies.
        var keySetId = aliceKeys.KeySetId.ToString("D");
        Assert.Contains(keySetId, await own.Content.ReadAsStringAsync());
        Assert.Contains(keySetId, await fetched.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, stranger.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, unbound.StatusCode);
    }

    [Fact]
    public async Task The_recipient_lists_claims_reads_and_copies_an_offer_and_a_stranger_cannot_read_it()
    {
        await using var server = await RunningServer.StartAsync(
            "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var (alice, bob, aliceKeys, bobKeys) = await ContactsWithKeysAsync(server);
        var carol = await Account.CreateAsync(server, "carol-desk");
        // The offer is sealed for Bob on the client; its id comes from the header, so the test
        // knows it before the server sees it.
        var envelope = Seal(aliceKeys, bobKeys, "hello bob");
        var offerId = envelope.Header.OfferId.ToString("D");

        using var published = await PublishOfferAsync(server, alice, envelope);
        using var incoming = await bob.SendAsync(server, HttpMethod.Get, "/contact-clipboard/v1/offers/incoming");
        using var sent = await alice.SendAsync(server, HttpMethod.Get, "/contact-clipboard/v1/offers/sent");
        var attempt = Guid.NewGuid();
        // The claim names revision 2, the revision the test expects a just-published offer to
        // hold, and ties the claim to a fresh apply-attempt id.
        using var claimed = await bob.SendAsync(server, HttpMethod.Post, $"/contact-clipboard/v1/offers/{offerId}/claim",
            new { applyAttemptId = attempt.ToString("D"), expectedRevision = 2 });
        var claim = await claimed.Content.ReadFromJsonAsync<JsonElement>();
        // The claim token returned here must go with the same attempt id on the content read and
        // on the copied call.
        var claimToken = claim.GetProperty("claimToken").GetString()!;
        using var content = await ReadContentAsync(server, bob, offerId, attempt, claimToken);
        // Carol sends Bob's own attempt id and claim token and is still expected to get 404, so
        // the token only works together with the recipient's session.
        using var stranger = await ReadContentAsync(server, carol, offerId, attempt, claimToken);
        var appliedAt = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Bob's keys sign a receipt over the relay domain, the offer id, the envelope digest, both
        // participants, Bob's key set hash, the attempt id and the apply time, and the copied call
        // sends it as Base64Url.
        var receipt = ContactClipboardEnvelope.SignReceipt(envelope.Header.RelayDomain, envelope.Header.OfferId, envelope.Digest(),
            alice.Participant, bob.Participant, bobKeys.ExportPublic().Hash(), attempt, appliedAt, 1, bobKeys);
        using var copied = await bob.SendAsync(server, HttpMethod.Post, $"/contact-clipboard/v1/offers/{offerId}/copied", new
        {
            applyAttemptId = attempt.ToString("D"), claimToken, appliedAtUnixMs = appliedAt,
            receiptSignature = ContactClipboardCanonical.Base64Url(receipt),
        });

        Assert.Equal(HttpStatusCode.Created, published.StatusCode);
        Assert.Equal(offerId, (await incoming.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("items")[0].GetProperty("offerId").GetString());
        Assert.Equal(offerId, (await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("items")[0].GetProperty("offerId").GetString());
        Assert.Equal(HttpStatusCode.OK, claimed.StatusCode);
        Assert.Equal(attempt.ToString("D"), claim.GetProperty("offer").GetProperty("claim").GetProperty("applyAttemptId").GetString());
        Assert.Equal(HttpStatusCode.OK, content.StatusCode);
        // The content route returns only the ciphertext bytes; they are put back into the envelope
        // with a with-expression and opened with Alice's public set and Bob's keys, which proves
        // the relay stored and returned them unchanged.
        var opened = ContactClipboardEnvelope.Open(envelope with { ContentCiphertext = await content.Content.ReadAsByteArrayAsync() },
            aliceKeys.ExportPublic(), bobKeys);
        // The decoded bundle is disposed right after its text is checked.
        using (var bundle = ClipboardBundle.Decode(opened.CanonicalBundle)) Assert.Equal("hello bob", bundle.PlainText);
        Assert.Equal(HttpStatusCode.NotFound, stranger.StatusCode);
        Assert.Equal("copied", (await copied.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
    }

    [Fact]
    public async Task A_recalled_offer_cannot_be_claimed()
    {
        await using var server = await RunningServer.StartAsync(
            "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var (alice, bob, aliceKeys, bobKeys) = await ContactsWithKeysAsync(server);
        var envelope = Seal(aliceKeys, bobKeys, "never mind");
        var offerId = envelope.Header.OfferId.ToString("D");

        using var published = await PublishOfferAsync(server, alice, envelope);
        // Decline is expected to give 404 when the sender calls it; the test treats it as a route
        // for the recipient only.
        using var declinedBySender = await alice.SendAsync(server, HttpMethod.Post, $"/contact-clipboard/v1/offers/{offerId}/decline", new { expectedRevision = 2 });
        // The sender's recall at revision 2 moves the offer to the recalled state.
        using var recalled = await alice.SendAsync(server, HttpMethod.Post, $"/contact-clipboard/v1/offers/{offerId}/recall", new { expectedRevision = 2 });
        // The claim names revision 3, the one after the recall, so the 409 comes from the offer's
        // state and the body is expected to say state_conflict.
        using var claimed = await bob.SendAsync(server, HttpMethod.Post, $"/contact-clipboard/v1/offers/{offerId}/claim",
            new { applyAttemptId = Guid.NewGuid().ToString("D"), expectedRevision = 3 });

        Assert.Equal(HttpStatusCode.Created, published.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, declinedBySender.StatusCode);
        Assert.Equal("recalled", (await recalled.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        Assert.Equal(HttpStatusCode.Conflict, claimed.StatusCode);
        Assert.Contains("state_conflict", await claimed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Removing_the_device_that_holds_the_contact_keys_mails_the_account()
    {
        await using var server = await RunningServer.StartAsync(
            "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
        var alice = await Account.CreateAsync(server, "alice-desk");
        using var aliceKeys = ContactClipboardKeySet.Generate(relay, alice.Participant);

        using var published = await alice.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(aliceKeys.ExportPublic()));
        // The operator revokes Alice's only device, the one that published her key set.
        using var revoked = await Account.Operator(server, $"/devices/{alice.DeviceId}/revoke", new { reason = "lost" });
        // The notice is written to the server log without blocking the revoke, so the log is
        // polled up to 50 times at 100 ms, about five seconds, before the checks run.
        for (var i = 0; i < 50 && !server.Log.Contains("[contact-key-notice] kind=holder-revoked"); i++) await Task.Delay(100);

        Assert.Equal(HttpStatusCode.OK, published.StatusCode);
        Assert.Equal(HttpStatusCode.OK, revoked.StatusCode);
        Assert.Contains($"to=alice-desk@local.vellator subject=\"{ContactKeySecurityNotice.HolderRevokedSubject}\"", server.Log);
        // The outcome value is left open; the check only requires that an outcome is logged for
        // this user.
        Assert.Contains($"[contact-key-notice] kind=holder-revoked user={alice.UserId} outcome=", server.Log);
    }

    /// <summary>Alice and Bob, mutual contacts, each with a published key set held by their device.</summary>
    private static async Task<(Account Alice, Account Bob, ContactClipboardKeySet AliceKeys, ContactClipboardKeySet BobKeys)> ContactsWithKeysAsync(RunningServer server)
    {
        // Creates Alice and Bob, links them as contacts, then generates and publishes a key set
        // for each; both publishes must return 200 before the tuple is returned.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Client.BaseAddress!.ToString());
        var alice = await Account.CreateAsync(server, "alice-desk");
        var bob = await Account.CreateAsync(server, "bob-desk");
        // The contact link is made before any key set is published, in the same order as the first
        // test.
        await MakeContactsAsync(server, alice, bob);
        var aliceKeys = ContactClipboardKeySet.Generate(relay, alice.Participant);
        var bobKeys = ContactClipboardKeySet.Generate(relay, bob.Participant);
        using var alicePublished = await alice.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(aliceKeys.ExportPublic()));
        using var bobPublished = await bob.SendAsync(server, HttpMethod.Put, "/contact-clipboard/v1/me/keyset", KeySetBody(bobKeys.ExportPublic()));
        Assert.Equal(HttpStatusCode.OK, alicePublished.StatusCode);
        Assert.Equal(HttpStatusCode.OK, bobPublished.StatusCode);
        return (alice, bob, aliceKeys, bobKeys);
    }

    private static ContactClipboardSealedEnvelope Seal(ContactClipboardKeySet sender, ContactClipboardKeySet recipient, string text)
    {
        // The text is put in a clipboard bundle and encoded, and the encoded length becomes the
        // header's bundle length.
        using var bundle = ClipboardBundle.Create(text);
        var bytes = ClipboardBundleCodec.Encode(bundle);
        var senderPublic = sender.ExportPublic();
        var recipientPublic = recipient.ExportPublic();
        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The header holds a new offer id, both participant ids and key set hashes, the time now
        // and an expiry one v1 lifetime later in Unix ms, and the plain format.
        var header = new ContactClipboardOfferHeader(senderPublic.RelayDomain, Guid.NewGuid(), senderPublic.ParticipantId,
            recipientPublic.ParticipantId, senderPublic.Hash(), recipientPublic.Hash(), now,
            now + ContactClipboardOfferHeader.V1LifetimeUnixMs, ContactClipboardOfferHeader.FormatPlain, (uint)bytes.Length);
        // "alice-desk" is passed as the sending device text for every offer these tests seal.
        return ContactClipboardEnvelope.Seal(header, bytes, "alice-desk", sender, recipientPublic);
    }

    /// <summary>POST /contact-clipboard/v1/offers: the metadata part, then the sealed content part.</summary>
    private static Task<HttpResponseMessage> PublishOfferAsync(RunningServer server, Account sender, ContactClipboardSealedEnvelope envelope)
    {
        // Builds the multipart form and the request: header fields with Guids in "D" form and
        // every byte field as Base64Url.
        var h = envelope.Header;
        var metadata = new
        {
            relayDomain = h.RelayDomain, offerId = h.OfferId.ToString("D"),
            senderParticipantId = h.SenderParticipantId.ToString("D"), recipientParticipantId = h.RecipientParticipantId.ToString("D"),
            senderKeySetHash = ContactClipboardCanonical.Base64Url(h.SenderKeySetHash),
            recipientKeySetHash = ContactClipboardCanonical.Base64Url(h.RecipientKeySetHash),
            createdAtUnixMs = h.CreatedAtUnixMs, expiresAtUnixMs = h.ExpiresAtUnixMs, format = h.Format, bundleLength = h.BundleLength,
            ephemeralPublicKey = ContactClipboardCanonical.Base64Url(envelope.EphemeralPublicKey),
            contentNonce = ContactClipboardCanonical.Base64Url(envelope.ContentNonce),
            contentDigest = ContactClipboardCanonical.Base64Url(SHA256.HashData(envelope.ContentCiphertext)),
            wrapNonce = ContactClipboardCanonical.Base64Url(envelope.WrapNonce),
            wrappedKey = ContactClipboardCanonical.Base64Url(envelope.WrappedKey),
            senderSignature = ContactClipboardCanonical.Base64Url(envelope.SenderSignature),
            envelopeDigest = ContactClipboardCanonical.Base64Url(envelope.Digest()),
        };
        // The JSON metadata goes into the part named "metadata", added before the ciphertext part
        // named "content".
        var form = new MultipartFormDataContent { { new StringContent(JsonSerializer.Serialize(metadata), System.Text.Encoding.UTF8, "application/json"), "metadata" } };
        var content = new ByteArrayContent(envelope.ContentCiphertext);
        // contentDigest in the metadata is the SHA-256 of exactly these bytes, so the uploaded
        // part has to match it.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length is set explicitly from the ciphertext array.
        content.Headers.ContentLength = envelope.ContentCiphertext.Length;
        form.Add(content, "content", "payload.bin");
        var request = new HttpRequestMessage(HttpMethod.Post, "/contact-clipboard/v1/offers") { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sender.AccessToken);
        // The bearer token and X-Device-Id are sent together, the same pair Account.SendAsync
        // adds.
        request.Headers.Add("X-Device-Id", sender.DeviceId);
        return server.Client.SendAsync(request);
    }

    /// <summary>
    /// Reads an offer's content as the given account; the claim travels in headers, since a GET
    /// carries no body.
    /// </summary>
    private static Task<HttpResponseMessage> ReadContentAsync(RunningServer server, Account reader, string offerId, Guid attempt, string claimToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/contact-clipboard/v1/offers/{offerId}/content");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", reader.AccessToken);
        request.Headers.Add("X-Device-Id", reader.DeviceId);
        // The attempt id and claim token are the pair returned by the claim step; the read is
        // expected to fail without a matching session.
        request.Headers.Add("X-Contact-Apply-Attempt-Id", attempt.ToString("D"));
        request.Headers.Add("X-Contact-Claim-Token", claimToken);
        return server.Client.SendAsync(request);
    }

    /// <summary>
    /// Holds only public key-set data: ids as text, the two public keys and the self-signature as
    /// Base64Url, plus the directory revision, grant epoch and owner-intent fields; the same body
    /// is reused for the repeat publish.
    /// </summary>
    private static object KeySetBody(ContactClipboardPublicKeySet keys) => new
    {
        relayDomain = keys.RelayDomain,
        participantId = ContactClipboardCanonical.ParticipantIdText(keys.ParticipantId),
        keySetId = keys.KeySetId.ToString("D"),
        receivePublicKey = ContactClipboardCanonical.Base64Url(keys.ReceivePublicKey),
        signingPublicKey = ContactClipboardCanonical.Base64Url(keys.SigningPublicKey),
        selfSignature = ContactClipboardCanonical.Base64Url(keys.SelfSignature),
        expectedDirectoryRevision = 0,
        expectedGrantEpoch = 1,
        explicitOwnerIntent = true,
    };

    /// <summary>
    /// Makes the two accounts contacts: the issuer creates a contact-scope invite, and the acceptor
    /// consumes it with values taken from the join URL.
    /// </summary>
    private static async Task MakeContactsAsync(RunningServer server, Account issuer, Account acceptor)
    {
        using var created = await issuer.SendAsync(server, HttpMethod.Post, "/invites/create",
            new { scope = "contact", createdByDeviceId = issuer.DeviceId });
        // The join URL carries the invite id in its path and the secret in its fragment, and the
        // consume body below pulls both back out.
        var joinUrl = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!;
        // For a URL such as ".../abc#secret=s%2B1&x=y", Trim('/') on the path gives "abc", and the
        // text after "#secret=" up to the next '&', unescaped, gives "s+1".
        using var consumed = await acceptor.SendAsync(server, HttpMethod.Post, "/invites/consume", new
        {
            inviteId = new Uri(joinUrl).AbsolutePath.Trim('/'),
            inviteSecret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]),
            expectScope = "contact",
            joiningUserId = acceptor.UserId,
            joiningDeviceId = acceptor.DeviceId,
            joiningDeviceName = acceptor.DeviceId,
            joiningPlatform = "linux",
            joiningPublicKey = "pk",
        });
        // The consume must return 200, or every later contact route would refuse these two
        // accounts.
        Assert.Equal(HttpStatusCode.OK, consumed.StatusCode);
    }

    /// <summary>An account whose id is its participant id, with one device holding a P-256 E2E key.</summary>
    private sealed record Account(string UserId, string DeviceId, string AccessToken)
    {
        /// <summary>
        /// ParseExact with "N" works because CreateAsync always makes UserId from
        /// Guid.ToString("N"); any other form would throw FormatException.
        /// </summary>
        public Guid Participant => Guid.ParseExact(UserId, "N");

        public static async Task<Account> CreateAsync(RunningServer server, string deviceId)
        {
            // A fresh Guid per account keeps accounts apart across tests and lets the user id
            // double as the participant id.
            var userId = Guid.NewGuid().ToString("N");
            // Only the exported public key leaves this method; the key pair is disposed when the
            // method returns.
            using var deviceKey = DeviceKeyPair.Generate();
            // The account email is built from the device id, which the revoke test later looks for
            // in the log.
            using var user = await Operator(server, "/users/upsert", new { userId, email = deviceId + "@local.vellator", displayName = deviceId });
            Assert.True(user.IsSuccessStatusCode, await user.Content.ReadAsStringAsync());
            using var registered = await Operator(server, "/devices/register", new
            {
                deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk",
                e2eSupported = true, e2ePublicKey = deviceKey.ExportPublicKeyBase64(),
            });
            Assert.True(registered.IsSuccessStatusCode, await registered.Content.ReadAsStringAsync());
            // The access token comes from the registration response, not from a sign-in.
            var accessToken = (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
            return new Account(userId, deviceId, accessToken);
        }

        /// <summary>
        /// Sends as this account's device: bearer token plus X-Device-Id, and a JSON body only when
        /// one is given, so GETs go out without content.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(RunningServer server, HttpMethod method, string path, object? body = null)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            request.Headers.Add("X-Device-Id", DeviceId);
            if (body is not null) request.Content = JsonContent.Create(body);
            return server.Client.SendAsync(request);
        }

        /// <summary>
        /// Calls an operator route with X-Api-Token instead of a session, so it works before any
        /// account or device exists.
        /// </summary>
        public static Task<HttpResponseMessage> Operator(RunningServer server, string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("X-Api-Token", "dev-token");
            return server.Client.SendAsync(request);
        }
    }
}
