/*
 * Test helpers: starts the cloud API and SQL Server stand-ins in-process on free loopback ports,
 * with policy, schedule and collector releases copied from stubs/CloudApi into a folder a test may
 * edit; writes config.json pointing at them; runs the service's program as a process; and waits.
 * Every test shares this machine's config.json and offline queue, so none run in parallel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BelmeRen.Stubs.SqlServer;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeRen.Agent.Tests;

public sealed class StandIns : IAsyncDisposable
{
    public const string SqlUser = "belmeren_agent";
    public const string SqlPassword = "stand-in-password";
    /// <summary>
    /// Tests compare the server's database list to this array with Assert.Equal, so its order
    /// matters.
    /// </summary>
    public static readonly string[] Databases = ["Sales", "HR"];
    /// <summary>
    /// Found once per test process by walking up from the test build output.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Null until StartCloudAsync and again after StopCloudAsync; DisposeAsync uses this to decide
    /// whether to stop the cloud.
    /// </summary>
    private WebApplication? _cloud;

    public StandIns()
    {
        // A fresh temporary folder per instance, so one test editing schedule.json or collector
        // SQL leaves the others' copies alone.
        Files = Directory.CreateTempSubdirectory("belmeren-cloud-").FullName;
        Received = Path.Combine(Files, "received");
        var source = Path.Combine(RepoRoot, "stubs", "CloudApi");
        // Copies only .json, .pem and .sql files, skipping any path containing /bin/ or /obj/.
        foreach (var file in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories)
                     .Where(file => file.EndsWith(".json") || file.EndsWith(".pem") || file.EndsWith(".sql"))
                     .Where(file => !file.Contains("/bin/") && !file.Contains("/obj/")))
        {
            // Keeps each file's path relative to stubs/CloudApi, so nested folders such as
            // collectors/daily keep their layout.
            var target = Path.Combine(Files, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // Binding port 0 lets the system choose a free loopback port; the listener only reads that
        // number and stops, so StartCloudAsync can bind it later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        CloudPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Created with port 0; Config then takes the port actually in use from Sql.Port.
        Sql = new TdsStandIn(0, SqlUser, SqlPassword, Databases);
    }

    public string Files { get; }
    public string Received { get; }
    public int CloudPort { get; }
    public TdsStandIn Sql { get; }

    /// <summary>
    /// Builds settings in memory only; WriteConfig is the variant that also saves them to
    /// config.json.
    /// </summary>
    public AgentConfig Config(string? licenceKey = null) => new()
    {
        ApiBaseUrl = $"https://localhost:{CloudPort}",
        SqlServerName = $"tcp:127.0.0.1,{Sql.Port}",
        Username = SqlUser,
        Password = SqlPassword,
        LicenseKey = licenceKey,
        Encrypt = false,
        ServerId = 1
    };

    /// <summary>
    /// Starts from an empty data folder: no config.json, no offline queue.
    /// </summary>
    public AgentConfig WriteConfig(string? licenceKey = null)
    {
        Directory.CreateDirectory(AgentConfigStore.DataDirectory);
        File.Delete(AgentConfigStore.ConfigPath);
        // The queue path comes from the service's own store, so the service starts with no queued
        // payloads left from an earlier test.
        File.Delete(new BelmeRen.Agent.Service.Infrastructure.AgentConfigStore().QueuePath);
        var config = Config(licenceKey);
        AgentConfigStore.Save(config);
        return config;
    }

    public async Task StartCloudAsync()
    {
        // The certificate and its key share this base name, with .crt and .key appended.
        var cert = Path.Combine(RepoRoot, "stubs", "cert", "localhost");
        _cloud = CloudApiStandIn.Build([
            "--port", CloudPort.ToString(), "--contentRoot", Files, "--data", Received,
            "--cert", cert + ".crt", "--key", cert + ".key", "--Logging:LogLevel:Default", "Warning"]);
        await _cloud.StartAsync();
    }

    public async Task StopCloudAsync()
    {
        // Must follow StartCloudAsync, since _cloud is used as set.
        await _cloud!.StopAsync();
        await _cloud.DisposeAsync();
        _cloud = null;
    }

    /// <summary>
    /// What the cloud stand-in kept of one kind ("heartbeat", "databases", "telemetry-daily"...),
    /// oldest first.
    /// </summary>
    public JsonElement[] Kept(string kind) =>
        Directory.Exists(Path.Combine(Received, kind))
            ? Directory.GetFiles(Path.Combine(Received, kind)).Order().Select(file => JsonDocument.Parse(File.ReadAllText(file)).RootElement).ToArray()
            : [];

    public async ValueTask DisposeAsync()
    {
        if (_cloud is not null)
        {
            await StopCloudAsync();
        }

        Sql.Dispose();
    }

    /// <summary>
    /// Runs the service's own program, as a user starts it, from its build output in the test's
    /// configuration.
    /// </summary>
    public static ServiceProcess RunService(params string[] args) => new(args);

    /// <summary>
    /// Polls every 200 ms for up to 90 seconds; on timeout the message carries the service's
    /// captured output, if a service was passed.
    /// </summary>
    public static async Task WaitForAsync(Func<bool> condition, string what, ServiceProcess? service = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Timed out waiting for {what}. Service output:\n{service?.Output}");
            }

            await Task.Delay(200);
        }
    }

    private static string FindRepoRoot()
    {
        var folder = AppContext.BaseDirectory;
        // Loops upward until a folder holds BelmeRen.Agent.slnx.
        while (!File.Exists(Path.Combine(folder, "BelmeRen.Agent.slnx")))
        {
            folder = Path.GetDirectoryName(folder)!;
        }

        return folder;
    }

    public sealed class ServiceProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public ServiceProcess(string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // AppContext.BaseDirectory ends with a separator, e.g. .../bin/Debug/net10.0/: the
            // first GetDirectoryName drops the trailing separator, giving .../bin/Debug/net10.0,
            // the second gives .../bin/Debug, and GetFileName yields Debug.
            var configuration = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory)));
            // Points at the service's build output in the same configuration as the tests.
            start.ArgumentList.Add(Path.Combine(RepoRoot, "BelmeRenAgentService", "src", "bin", configuration!, "net10.0", "BelmeRen.Agent.Service.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            _process = Process.Start(start)!;
            // Standard output and error both feed one buffer, in the order lines arrive.
            _process.OutputDataReceived += (_, e) => Append(e.Data);
            _process.ErrorDataReceived += (_, e) => Append(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                // The read handlers append from other threads, so reads and appends share this
                // lock.
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public async Task<string> WaitForExitAsync()
        {
            await _process.WaitForExitAsync();
            return Output;
        }

        public void Dispose()
        {
            // A service still running when the test ends is killed and waited for, so it is gone
            // before the next test reuses the data folder.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        private void Append(string? line)
        {
            lock (_output)
            {
                // At end of stream e.Data is null, which adds only a line break.
                _output.AppendLine(line);
            }
        }
    }
}
