/*
 * The settings window's licence calls, through the ConfigTool's LicenseApiClient against the
 * cloud stand-in, which refuses every licence.
 */
namespace BelmeRen.Agent.Tests;

public sealed class LicenseApiClientTests
{
    [Fact]
    public async Task Activate_IsRefusedWithTheStandInsDetail_AndLeavesConfigAsItWas()
    {
        await using var standIns = new StandIns();
        await standIns.StartCloudAsync();
        var config = standIns.WriteConfig();
        var before = File.ReadAllText(AgentConfigStore.ConfigPath);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => LicenseApiClient.ActivateAsync(config));

        Assert.Contains(CloudApiStandIn.LicenceRefusal, error.Message);
        Assert.Equal(before, File.ReadAllText(AgentConfigStore.ConfigPath));
    }

    [Fact]
    public async Task NonHttpsUrl_IsRefusedBeforeAnyRequest_AndVerifyWithNoKeySendsNone()
    {
        await using var standIns = new StandIns();
        var config = standIns.Config();
        config.ApiBaseUrl = $"http://localhost:{standIns.CloudPort}";

        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseApiClient.ActivateAsync(config));
        config.LicenseKey = "some-key";
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseApiClient.VerifyAsync(config));

        // Nothing listens on the cloud port, so any request would throw.
        Assert.Null(await LicenseApiClient.VerifyAsync(standIns.Config()));
    }
}
