/*
 * Builds the SQL Server connection string from the agent's settings.
 */
using Microsoft.Data.SqlClient;

namespace BelmeRen.Agent.Service.Infrastructure;

public static class ConnectionStringFactory
{
    /// <summary>
    /// "windows" uses integrated security; any other mode signs in with the stored user name and
    /// the decrypted password.
    /// </summary>
    public static string Build(AgentConfig config)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = config.SqlServerName,
            InitialCatalog = config.Database,
            Encrypt = config.Encrypt,
            TrustServerCertificate = config.TrustServerCertificate
        };

        if (config.DbAuthMode.Equals("windows", StringComparison.OrdinalIgnoreCase))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = config.Username;
            builder.Password = config.Password ?? string.Empty;
        }

        return builder.ConnectionString;
    }
}
