using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Zalbelor.Net.Networking;

// Tests share the one stub server and its clock, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zalbelor.Net.Tests;

/// <summary>
/// Runs the stub server (stubs/CloudServer) in this process on a free 127.0.0.1 port. TALROVIK_SERVER is set
/// when the test assembly loads, before HostOverride reads it, so every request to the service's own hosts
/// goes to the stub.
/// </summary>
internal static class StubServer
{
    private static readonly string Base = Reserve();
    private static readonly Lazy<string> Started = new(Start);

    [ModuleInitializer]
    internal static void SetHost() => Environment.SetEnvironmentVariable("TALROVIK_SERVER", Base);

    public static string Url => Started.Value;

    public static ApiClient Client() =>
        new(new SessionStore(new InMemorySessionStorage()), new ClientInfo("1.0.0", "TESTDEVICE", "test-host"));

    public static async Task<string> AdminAsync(HttpMethod method, string pathAndQuery)
    {
        using var http = new HttpClient();
        using var response = await http.SendAsync(new HttpRequestMessage(method, Url + pathAndQuery));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    private static string Reserve()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static string Start()
    {
        var entry = typeof(CloudServer.Auth).Assembly.EntryPoint!;
        new Thread(() => entry.Invoke(null, [new[] { "--urls", Base }])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                http.GetAsync(Base + "/_admin/sms").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return Base;
            }
            catch (HttpRequestException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}
