/*
 * Runs the agent as a Windows service host with its config store, offline queue, API client,
 * collector runner and background worker, unless started with the protect command.
 */
using BelmeRen.Agent.Service;
using BelmeRen.Agent.Service.Infrastructure;

// "protect" followed by at least one word prints the words, joined by spaces and protected via
// DpapiProtector, then exits without starting the host.
if (args.Length >= 2 && args[0].Equals("protect", StringComparison.OrdinalIgnoreCase))
{
    Console.WriteLine(DpapiProtector.Protect(string.Join(' ', args.Skip(1))));
    return;
}

var builder = Host.CreateDefaultBuilder(args)
    .UseWindowsService(options =>
    {
        options.ServiceName = AgentConstants.ServiceName;
    })
    .ConfigureServices(services =>
    {
        // Each service is created once and shared by everything that resolves it.
        services.AddSingleton<AgentConfigStore>();
        services.AddSingleton<OfflineQueue>();
        services.AddSingleton<AgentApiClient>();
        services.AddSingleton<CollectorRunner>();
        services.AddHostedService<Worker>();
    });

await builder.Build().RunAsync();
