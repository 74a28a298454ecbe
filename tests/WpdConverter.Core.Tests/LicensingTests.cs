/*
 * Checks LicenseManager and PlusLicenseManager against an ILicenseServer that refuses every key
 * and counts its calls. Each test can then tell whether activation reached the server, which key
 * was sent, and whether a refusal leaves the manager unactivated. One test covers a remote trial
 * file limit.
 */
using LicenseServer;
using WpdConverter.Core.Licensing;

namespace WpdConverter.Core.Tests;

public class LicensingTests
{
    /// <summary>Refuses every key as the stand-in server does, and counts how often it is asked.</summary>
    private sealed class CountingServer : ILicenseServer
    {
        public int Calls { get; private set; }

        public LicenseServerReply Validate(string key, string product)
        {
            Calls++;
            return new LicenseServerReply(false, $"refused {key}");
        }
    }

    [Fact]
    public void EmptyKeyIsRefusedWithoutAskingTheServer()
    {
        var server = new CountingServer();
        var result = new LicenseManager("WordStar Converter", server).Activate("   ");

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        // Zero calls shows that a whitespace-only key is rejected before the server is asked.
        Assert.Equal(0, server.Calls);
    }

    [Fact]
    public void KeyRefusedByTheServerIsNotActivated()
    {
        var server = new CountingServer();
        var manager = new PlusLicenseManager("WordStar Converter Plus", server);

        var result = manager.Activate(" WSPLUS-1234-ABCD ");

        Assert.False(result.Success);
        // The reply echoes the key it received, so this proves the surrounding spaces were trimmed
        // before the server call.
        Assert.Equal("refused WSPLUS-1234-ABCD", result.ErrorMessage);
        Assert.Equal(1, server.Calls);
        Assert.False(manager.IsActivated);
    }

    [Fact]
    public void AppliedTrialLimitReplacesTheLimitAndNegativeIsIgnored()
    {
        var manager = new LicenseManager("WordStar Converter");

        manager.ApplyRemoteTrialFileLimit(7);
        // The negative value comes after 7, so a final limit of 7 shows it was ignored rather than
        // replacing the earlier limit.
        manager.ApplyRemoteTrialFileLimit(-1);

        Assert.Equal(7, manager.TrialFileLimit);
    }
}
