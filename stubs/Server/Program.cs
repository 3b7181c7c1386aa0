// Stand-in dedicated server's console: reads typed lines and hands each to the server,
// running frames in real time between them. Usage: Server DIR [WORLD]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

if (args.Length < 1)
{
    Console.WriteLine("dotnet run --project stubs/Server -- DIR [WORLD]");
    return 2;
}
var server = new Host.Server(args[0], args.Length > 1 ? args[1] : "Dedicated");
var lines = new BlockingCollection<string>();
_ = Task.Run(() =>
{
    string typed;
    while ((typed = Console.ReadLine()) != null) lines.Add(typed);
    lines.CompleteAdding();
});
var clock = Stopwatch.StartNew();
var last = 0.0;
while (true)
{
    // The end of the input acts as quit.
    if (!lines.TryTake(out var line, 100)) line = lines.IsCompleted ? "quit" : null;
    if (line != null)
    {
        Console.WriteLine("> " + line);
        Console.WriteLine(server.Run(line));
        if (line.Trim().ToLowerInvariant() == "quit") return 0;
    }
    var now = clock.Elapsed.TotalSeconds;
    server.Frame((float)(now - last));
    last = now;
}
