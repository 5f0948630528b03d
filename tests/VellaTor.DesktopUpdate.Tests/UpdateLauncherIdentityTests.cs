/*
 * Checks that UpdateLauncherIdentity output written for a release verifies only against that
 * release's version, full commit and platform, and that an unexpected JSON member fails
 * verification.
 */
using VellaTor.DesktopUpdate;

namespace VellaTor.DesktopUpdate.Tests;

public class UpdateLauncherIdentityTests
{
    const string Commit = "0123456789abcdef0123456789abcdef01234567";

    [Fact]
    public void SerializedIdentityParsesBackOnlyForTheApprovedRelease()
    {
        var output = UpdateLauncherIdentity.Serialize("1.4.0", Commit[..12], "linux-x64", 1);

        // Serialize got only the first 12 characters of the commit, yet verification passes with
        // the full 40-character commit and fails with the short one.
        Assert.True(UpdateLauncherIdentity.TryParseVerified(output, "1.4.0", Commit, "linux-x64", out var identity));
        Assert.Equal("linux-x64", identity!.PlatformRid);
        Assert.Equal(1, identity.ProfileReaderVersion);

        Assert.False(UpdateLauncherIdentity.TryParseVerified(output, "1.4.0", Commit, "osx-arm64", out _));
        Assert.False(UpdateLauncherIdentity.TryParseVerified(output, "1.4.0", Commit[..12], "linux-x64", out _));
        Assert.False(UpdateLauncherIdentity.TryParseVerified(output.Replace("}", ",\"extra\":1}"), "1.4.0", Commit, "linux-x64", out _));
    }
}
