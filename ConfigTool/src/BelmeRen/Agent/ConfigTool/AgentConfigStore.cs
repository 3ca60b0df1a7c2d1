/*
 * Keeps the agent's settings in one JSON file under the machine-wide application data folder and
 * encrypts its two secrets. Load creates the folders, writes a default file on first run and fills
 * blank fields with defaults. Save rewrites the whole file. AgentConfig's LicenseKey and Password
 * encrypt on set and decrypt on get through DpapiProtector, so only the Base64 ciphertext fields
 * reach the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.ConfigTool;

public sealed class AgentConfig
{
    public string ApiBaseUrl { get; set; } = "https://monitor-cloud.example";

    public long? CustomerId { get; set; }
    public long? AgentId { get; set; }
    public long? ServerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    /// <summary>
    /// A random GUID written as 32 hex digits with no hyphens; Load keeps a stored non-blank value.
    /// </summary>
    public string MachineGuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? ServerAlias { get; set; }

    public string? LicenseKeyProtected { get; set; }
    public string? PasswordProtected { get; set; }

    public string DbAuthMode { get; set; } = "sql";
    public string SqlServerName { get; set; } = ".";
    public string Database { get; set; } = "master";
    public string Username { get; set; } = "belmeren_agent";

    public string? LastDailyCollectedDate { get; set; }
    public string? LastWeeklyCollectedDate { get; set; }
    public string? LastMonthlyCollectedDate { get; set; }
    public string? IncludeDatabases { get; set; }

    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true;
    public int DefaultCommandTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Excluded from JSON so the plain key is never written. Each read decrypts again and gives
    /// null when nothing is stored or decryption fails. Setting null or whitespace keeps the stored
    /// value, so this setter cannot clear a key.
    /// </summary>
    [JsonIgnore]
    public string? LicenseKey
    {
        get => DpapiProtector.Unprotect(LicenseKeyProtected);
        set => LicenseKeyProtected = string.IsNullOrWhiteSpace(value) ? LicenseKeyProtected : DpapiProtector.Protect(value);
    }

    [JsonIgnore]
    public string? Password
    {
        get => DpapiProtector.Unprotect(PasswordProtected);
        set => PasswordProtected = string.IsNullOrWhiteSpace(value) ? PasswordProtected : DpapiProtector.Protect(value);
    }
}

public static class AgentConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string DataDirectory =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelmeRen", "Agent");

    public static string ConfigPath => System.IO.Path.Combine(DataDirectory, "config.json");

    public static AgentConfig Load()
    {
        System.IO.Directory.CreateDirectory(DataDirectory);
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(DataDirectory, "cache"));
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(DataDirectory, "logs"));

        // On first run the defaults are saved at once, so later loads read back the same
        // MachineGuid.
        if (!System.IO.File.Exists(ConfigPath))
        {
            var initial = new AgentConfig();
            Save(initial);
            return initial;
        }

        var json = System.IO.File.ReadAllText(ConfigPath);
        // A file holding only the JSON literal null falls back to defaults, and properties absent
        // from the file keep their initializer values; malformed JSON throws JsonException.
        var config = JsonSerializer.Deserialize<AgentConfig>(json, JsonOptions) ?? new AgentConfig();

        // Each repair below changes only the returned object, and the file keeps its old content
        // until Save is called.
        if (string.IsNullOrWhiteSpace(config.MachineGuid))
        {
            config.MachineGuid = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(config.ApiBaseUrl))
        {
            config.ApiBaseUrl = "https://YOUR_BELMEREN_SERVER";
        }

        if (string.IsNullOrWhiteSpace(config.SqlServerName))
        {
            config.SqlServerName = ".";
        }

        if (string.IsNullOrWhiteSpace(config.Database))
        {
            config.Database = "master";
        }

        if (string.IsNullOrWhiteSpace(config.ServerAlias))
        {
            config.ServerAlias = Environment.MachineName;
        }

        // Zero or negative timeouts become 10 seconds, and positive values are kept.
        if (config.DefaultCommandTimeoutSeconds <= 0)
        {
            config.DefaultCommandTimeoutSeconds = 10;
        }

        return config;
    }

    /// <summary>
    /// Overwrites config.json with every non-ignored property. The directory is created again in
    /// case it was removed after Load.
    /// </summary>
    public static void Save(AgentConfig config)
    {
        System.IO.Directory.CreateDirectory(DataDirectory);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        System.IO.File.WriteAllText(ConfigPath, json);
    }
}

public static class DpapiProtector
{
    /// <summary>
    /// DPAPI at machine scope lets any process on this computer decrypt the value but no other
    /// computer; the ciphertext is Base64-encoded so it fits in a JSON string.
    /// </summary>
    public static string Protect(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
            bytes,
            null,
            System.Security.Cryptography.DataProtectionScope.LocalMachine);

        return Convert.ToBase64String(protectedBytes);
    }

    public static string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return null;
        }

        // Invalid Base64 and data protected on another machine both throw here, and every failure
        // becomes null, the same result as an empty value.
        try
        {
            var bytes = Convert.FromBase64String(protectedValue);
            var unprotectedBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                bytes,
                null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);

            return System.Text.Encoding.UTF8.GetString(unprotectedBytes);
        }
        catch
        {
            return null;
        }
    }
}
