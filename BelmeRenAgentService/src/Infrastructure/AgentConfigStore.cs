/*
 * The service's handle on the agent's settings and data folder. Load and Save hand on to the
 * ConfigTool's static store, so the service and the settings window share one config.json; the
 * collector cache folder and the offline queue's SQLite file sit in the same data folder.
 */
namespace BelmeRen.Agent.Service.Infrastructure;

public sealed class AgentConfigStore
{
    /// <summary>
    /// Creates the data and cache folders, so the offline queue can open its file on a first run,
    /// before anything has loaded config.json.
    /// </summary>
    public AgentConfigStore() => Directory.CreateDirectory(CacheDirectory);

    public string CacheDirectory => Path.Combine(ConfigTool.AgentConfigStore.DataDirectory, "cache");

    public string QueuePath => Path.Combine(ConfigTool.AgentConfigStore.DataDirectory, "offline-queue.db");

    public AgentConfig Load() => ConfigTool.AgentConfigStore.Load();

    public void Save(AgentConfig config) => ConfigTool.AgentConfigStore.Save(config);
}
