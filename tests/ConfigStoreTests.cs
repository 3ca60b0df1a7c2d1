/*
 * The protect command and the settings file: what the two programs write and read back.
 */
namespace BelmeRen.Agent.Tests;

public sealed class ConfigStoreTests
{
    [Fact]
    public async Task ProtectCommand_PrintsTextThatUnprotectsToTheWords()
    {
        // Runs the built service program with the arguments protect, a and b; the expected "a b"
        // shows the words are joined with one space.
        using var service = StandIns.RunService("protect", "a", "b");
        var output = (await service.WaitForExitAsync()).Trim();

        // The printed text must not hold the plaintext, only a form that DpapiProtector.Unprotect
        // turns back into it.
        Assert.DoesNotContain("a b", output);
        Assert.Equal("a b", DpapiProtector.Unprotect(output));
    }

    [Fact]
    public void Load_FirstRunWritesDefaults_AndSecretsReachTheFileOnlyProtected()
    {
        Directory.CreateDirectory(AgentConfigStore.DataDirectory);
        // With config.json gone, the next Load takes its first-run path and writes defaults.
        File.Delete(AgentConfigStore.ConfigPath);

        var config = AgentConfigStore.Load();
        Assert.True(File.Exists(AgentConfigStore.ConfigPath));
        // A second Load from the written file yields the same MachineGuid, so the GUID is created
        // once and then persisted.
        Assert.Equal(config.MachineGuid, AgentConfigStore.Load().MachineGuid);

        config.Password = "sql-secret";
        config.LicenseKey = "licence-secret";
        AgentConfigStore.Save(config);
        var text = File.ReadAllText(AgentConfigStore.ConfigPath);
        Assert.DoesNotContain("sql-secret", text);
        Assert.DoesNotContain("licence-secret", text);

        var reloaded = AgentConfigStore.Load();
        // Assigning a blank value leaves the stored password in place, as the next assertion
        // shows.
        reloaded.Password = " ";
        Assert.Equal("sql-secret", reloaded.Password);
        Assert.Equal("licence-secret", reloaded.LicenseKey);
    }
}
