using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// A share link sent by the uploader the launcher's ShareLinkCoordinator runs (ShareLinkChunkedUploader:
/// upload limit, chunked begin, chunks, complete) against the real server, and fetched back from the
/// link's /dl/{token} and decrypted with the link's key.
/// </summary>
public sealed class ShareLinkUploadTests
{
    [Fact]
    public async Task The_uploader_sends_a_share_link_that_downloads_byte_for_byte()
    {
        await using var server = await RunningServer.StartAsync();
        var accessToken = await server.RegisterDeviceAsync("u1", "dev-share-1");
        var folder = LauncherProfile.TempDir("share");
        var file = Path.Combine(folder, "report.bin");
        var bytes = RandomNumberGenerator.GetBytes(3 * 1024 * 1024 + 17);
        await File.WriteAllBytesAsync(file, bytes);
        var key = ShareLinkE2eProtocol.CreateKey();

        var outcome = await ShareLinkChunkedUploader.UploadAsync(server.Url, file, null, null,
            () => Task.FromResult<string?>(accessToken),
            token => new HttpClient { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) } },
            null, CancellationToken.None, encryptionKey: key, noncePrefix: ShareLinkE2eProtocol.CreateNoncePrefix());

        Assert.True(outcome.Status == HttpStatusCode.OK, $"{outcome.Status}: {outcome.ErrorBody}");
        var token = JsonDocument.Parse(outcome.SuccessJson!).RootElement.GetProperty("token").GetString();
        await using var wire = await server.Client.GetStreamAsync($"/dl/{token}");
        using var plain = new MemoryStream();
        await ShareLinkE2eProtocol.DecryptAsync(wire, plain, "report.bin", bytes.Length, key);
        Assert.Equal(bytes, plain.ToArray());
        Directory.Delete(folder, recursive: true);
    }
}
