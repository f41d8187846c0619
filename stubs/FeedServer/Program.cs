// Stand-in for the velroria feed, user-settings and historical servers (the real ones cannot be had here).
// Usage: dotnet run --project stubs/FeedServer -- [--data FILE] [--user U] [--password P] [--port 7500]
//          [--udp-port 7600] [--http-port 8080] [--delay MS] [--history FILE] [--push-tcp HOST:PORT] [--push-udp HOST:PORT]
// Everything binds to 127.0.0.1 only.
using System.Net;
using Stubs;

var options = new Dictionary<string, string>
{
    ["data"] = Path.Combine(AppContext.BaseDirectory, "sample-feed.csv"), ["history"] = Path.Combine(AppContext.BaseDirectory, "sample-history.csv"), ["user"] = "demo", ["password"] = "demo",
    ["port"] = "7500", ["udp-port"] = "7600", ["http-port"] = "8080", ["delay"] = "500",
};
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];

using var server = new FeedServer(options["data"], options["user"], options["password"], int.Parse(options["delay"]));
server.LoadHistory(options["history"]);
Console.WriteLine("feed stand-in: TCP 127.0.0.1:{0}, UDP 127.0.0.1:{1}, HTTP 127.0.0.1:{2}",
    server.ListenTcp(int.Parse(options["port"])), server.ListenUdp(int.Parse(options["udp-port"])), server.ListenHttp(int.Parse(options["http-port"])));
foreach (string mode in new[] { "push-tcp", "push-udp" })
    if (options.TryGetValue(mode, out string target))
    {
        IPEndPoint endpoint = IPEndPoint.Parse(target);
        if (!IPAddress.IsLoopback(endpoint.Address)) throw new ArgumentException("loopback addresses only: " + target);
        server.Push(endpoint, mode == "push-tcp");
        Console.WriteLine("pushing packets to {0} over {1}", target, mode == "push-tcp" ? "TCP" : "UDP");
    }
Console.WriteLine("press Ctrl+C to stop");
Thread.Sleep(Timeout.Infinite);
