using Server;

// Usage: Server --data FILE [--port N]; serves until stopped.
string Option(string name, string fallback) => args.SkipWhile(arg => arg != "--" + name).Skip(1).FirstOrDefault() ?? fallback;

using var server = new ReplacementServer(Option("data", "stubs/Server/example-data.json"), int.Parse(Option("port", "5080")));
Console.WriteLine($"serving {server.BaseAddress}; stop with Ctrl+C");
await Task.Delay(Timeout.Infinite);
