/*
 * Gives the tests fresh temporary folders, timeline files and plugin hosts. A replacement server
 * is started once on a free loopback port. Environment variables point the Google, Graph and
 * Exchange clients at it before any host needing it is built.
 */
using System.Net;
using System.Net.Sockets;
using Host;
using Server;

namespace Plugins.Tests;

internal static class TestData
{
    /// <summary>
    /// The server is started lazily, once per test run, and shared by every test.
    /// </summary>
    private static readonly Lazy<ReplacementServer> server = new Lazy<ReplacementServer>(StartServer);

    public static string NewFolder() => Directory.CreateTempSubdirectory("plugins-tests-").FullName;

    /// <summary>
    /// A host on a new data folder, its calendar clients pointed at the replacement server, which
    /// serves the example data on a free port.
    /// </summary>
    public static PluginHost NewHostWithServer()
    {
        // Forcing the server first sets the base URL variables before the host reads them.
        _ = server.Value;
        return new PluginHost(NewFolder());
    }

    public static string WriteTimeline(string json)
    {
        string file = Path.Combine(NewFolder(), "timeline.json");
        File.WriteAllText(file, json);
        return file;
    }

    private static ReplacementServer StartServer()
    {
        // Port 0 lets the system choose a free port; the probe is stopped so the server can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var started = new ReplacementServer(Path.Combine(AppContext.BaseDirectory, "example-data.json"), port);
        // Each client gets its own path under the server's base address.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL", started.BaseAddress + "calendar/v3/");
        Environment.SetEnvironmentVariable("GRAPH_BASE_URL", started.BaseAddress + "v1.0/");
        Environment.SetEnvironmentVariable("EWS_URL", started.BaseAddress + "EWS/Exchange.asmx");
        return started;
    }
}
