using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Stubs;
using velroria;

/// <summary>Starts the feed stand-in on a data file the test writes, and resets the static Connection afterwards.</summary>
public sealed class Feed : IDisposable
{
    /// <summary>
    /// Expected values follow from this data. ESH7 trades 3+5+4+6 = 18 contracts with open 5812.25,
    /// high 5813.50 and low 5811.75, and the stock symbol trades 200+100 = 300. The last line
    /// leaves the ESH7 bid size at 15.
    /// </summary>
    public const string Data = """
        2026-12-09 16:00:00,ESH7,prev,5810.25,1500,CME
        2026-12-09 16:00:00,ESM7,prev,5862.50,200,CME
        2026-12-09 16:00:00,ESU7,prev,5915.00,30,CME
        2026-12-09 16:00:00,IBM,prev,231.40,39000,NYSE
        2026-12-10 09:30:00,ESH7,bid,5812.00,12
        2026-12-10 09:30:00,ESH7,ask,5812.25,9
        2026-12-10 09:30:00,ESH7,bid1,5811.75,20
        2026-12-10 09:30:00,ESH7,ask1,5812.50,17
        2026-12-10 09:30:01,ESH7,trade,5812.25,3
        2026-12-10 09:30:02,ESM7,trade,5864.25,2
        2026-12-10 09:30:03,ESU7,trade,5917.00,1
        2026-12-10 09:30:05,IBM,bid,231.52,300
        2026-12-10 09:30:05,IBM,ask,231.55,500
        2026-12-10 09:30:06,IBM,trade,231.53,200
        2026-12-10 09:30:20,ESH7,trade,5813.50,5
        2026-12-10 09:30:40,ESH7,trade,5811.75,4
        2026-12-10 09:31:05,ESH7,trade,5812.25,6
        2026-12-10 09:31:15,IBM,trade,231.60,100
        2026-12-10 09:31:30,ESH7,bid,5812.00,15
        """;

    public readonly FeedServer Server;
    public readonly int Port;
    readonly string _file = Path.GetTempFileName();

    /// <summary>
    /// Connection is static, so each test rebuilds its settings here and restores them in Dispose.
    /// </summary>
    public Feed(string data = Data, int delay = 20, string password = "pass")
    {
        // the quote cache outlives Connection.Close: a registered client initializes the connection so that it can be cleared
        new Client { Filter = Filter.Raw };
        Connection.ClearCache();
        Connection.Close();
        File.WriteAllText(_file, data);
        Server = new FeedServer(_file, "user", password, delay);
        Port = Server.ListenTcp(0);
        Connection.Username = "user";
        Connection.Password = password;
        Connection.Server = "127.0.0.1";
        Connection.Port = (ushort)Port;
        Connection.Mode = ConnectionMode.TCPClient;
    }

    /// <summary>
    /// The port behind http_proxy. .NET reads http_proxy once per process, at the first HTTP request, so it is set
    /// when the test assembly loads; no_proxy keeps loopback requests direct, so only the fixed hosts of the code
    /// (user settings, default historical host) reach this port, where the tests that need them start the stand-in.
    /// </summary>
    public static readonly int ProxyPort = FreePort();

    /// <summary>
    /// Runs when the test assembly loads, before any test makes an HTTP request. Reading ProxyPort
    /// here initializes Feed's static fields first.
    /// </summary>
    [ModuleInitializer]
    internal static void SetProxy()
    {
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ProxyPort);
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, which is released again for the
    /// caller to bind.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 50 ms and checks once more after the deadline, so a condition met during the
    /// last sleep still counts. Returns false on timeout.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 15)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        Server.Dispose();
        Thread.Sleep(100);
        Connection.Close();
        Connection.Mode = ConnectionMode.Default;
        Connection.Server = "";
        Connection.Port = 0;
        // Reset so a test that changes the streaming version or recovery symbols does not carry it
        // into the next test.
        Connection.Properties["StreamingVersion"] = "2";
        Connection.Properties["RecoverySymbols"] = "";
        Connection.AutoClose = true;
        File.Delete(_file);
    }
}
