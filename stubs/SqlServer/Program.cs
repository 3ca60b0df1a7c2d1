/*
 * Starts the SQL Server stand-in until Ctrl+C:
 *   --port 14330 --user belmeren_agent --password SECRET --databases Sales,HR
 */
using BelmeRen.Stubs.SqlServer;

var settings = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    settings[args[i].TrimStart('-')] = args[i + 1];
}

using var server = new TdsStandIn(
    int.Parse(settings.GetValueOrDefault("port", "14330")),
    settings.GetValueOrDefault("user", "belmeren_agent"),
    settings["password"],
    settings.GetValueOrDefault("databases", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
