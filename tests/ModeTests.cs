/*
 * Runs the same ESH7 subscription under each connection mode and checks, through
 * AssertFinalQuotes, that the final quote matches the feed data. Client modes connect to a TCP,
 * UDP or HTTP endpoint opened on the Feed server. Listener modes bind a local port and have the
 * server push packets to it. Further tests cover failed connects, server names taken from user
 * settings, symbol recovery for a listener, and lockout after a second login on the same account.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using velroria;
using velroria.Net;
using Xunit;

public class ModeTests
{
    /// <summary>
    /// Waits for the final ESH7 state, volume 18 and bid 5812, then checks last, ask, high and low.
    /// </summary>
    static void AssertFinalQuotes(Client client)
    {
        Assert.True(Feed.WaitFor(() => client.GetQuote("ESH7")?.Sessions["combined"].Volume == 18 && client.GetQuote("ESH7").Bid == 5812f, 20));
        Quote quote = client.GetQuote("ESH7");
        Assert.Equal((5812.25f, 5812.25f, 5813.5f, 5811.75f), (quote.Sessions["combined"].Last, quote.Ask, quote.Sessions["combined"].High, quote.Sessions["combined"].Low));
    }

    [Theory]
    [InlineData(ConnectionMode.Default, false)]
    [InlineData(ConnectionMode.UDPClient, false)]
    [InlineData(ConnectionMode.HTTPStream, false)]
    [InlineData(ConnectionMode.HTTPStream, true)]
    [InlineData(ConnectionMode.HTTPRefresh, false)]
    public void ClientModesDeliverQuotes(ConnectionMode mode, bool portInServer)
    {
        using var feed = new Feed(password: "p&ss");
        Connection.Mode = mode;
        // Port 0 lets the UDP listener choose its port, and the client is pointed at whichever
        // port it got.
        if (mode == ConnectionMode.UDPClient) Connection.Port = (ushort)feed.Server.ListenUdp(0);
        if (mode == ConnectionMode.HTTPStream || mode == ConnectionMode.HTTPRefresh)
        {
            int port = feed.Server.ListenHttp(0);
            // Both forms are exercised: host:port inside Server, or the port alone in Port.
            if (portInServer) Connection.Server = "127.0.0.1:" + port;
            else Connection.Port = (ushort)port;
        }
        var client = new Client();
        client.Symbols = "ESH7";
        AssertFinalQuotes(client);
    }

    [Theory]
    [InlineData(ConnectionMode.UDPListener)]
    [InlineData(ConnectionMode.TCPListener)]
    public void ListenerModesTakePushedPackets(ConnectionMode mode)
    {
        using var feed = new Feed();
        int port = Feed.FreePort();
        Connection.Mode = mode;
        Connection.Port = (ushort)port;
        var client = new Client();
        client.Symbols = "ESH7";
        // Gives the client time to open its listener before the server pushes to it.
        Thread.Sleep(200);
        // The flag is true only for the TCP listener mode.
        feed.Server.Push(new IPEndPoint(IPAddress.Loopback, port), mode == ConnectionMode.TCPListener);
        AssertFinalQuotes(client);
    }

    [Theory]
    [InlineData(ConnectionMode.TCPListener)]
    [InlineData(ConnectionMode.HTTPStream)]
    [InlineData(ConnectionMode.HTTPRefresh)]
    public void FailedConnectsReportTheFailure(ConnectionMode mode)
    {
        using var feed = new Feed();
        // the listener finds its port taken; an HTTP mode finds no server on it
        var busy = new System.Net.Sockets.TcpListener(IPAddress.Any, 0);
        busy.Start();
        if (mode != ConnectionMode.TCPListener) busy.Stop();
        try
        {
            Connection.Mode = mode;
            Connection.Port = (ushort)((IPEndPoint)busy.LocalEndpoint).Port;
            var client = new Client();
            var errors = new ConcurrentQueue<Error>();
            client.Error += (s, e) => errors.Enqueue(e.Error);
            client.Symbols = "ESH7";
            Assert.True(Feed.WaitFor(() => errors.Contains(Error.ConnectionFailure), 5));
        }
        finally { busy.Stop(); }
    }

    [Fact]
    public void UserSettingsNameTheStreamServer()
    {
        using var feed = new Feed();
        feed.Server.ListenHttp(Feed.ProxyPort);
        // With an empty server, the stream servers come from user settings fetched through the
        // proxy port.
        Connection.Server = "";
        var client = new Client();
        client.Symbols = "ESH7";
        AssertFinalQuotes(client);
        Assert.Equal("127.0.0.1", Connection.Properties["PrimaryStreamServer"]);
        Assert.Equal("127.0.0.1", Connection.Properties["RecoveryStreamServer"]);
        Assert.Equal("127.0.0.1:" + Feed.ProxyPort, Connection.Properties["PrimaryHistoricalServer"]);
        Assert.StartsWith("<usersettings><login status=\"ok\"", (string)Connection.Properties["UserInfoXml"]);
        Assert.Equal(4, Connection.Properties["UserMaxSymbols"]);

        // A wrong password sets the refreshed status to fail and empties the primary stream
        // server.
        Connection.Password = "wrong";
        Connection.RefreshUserInfo();
        Assert.Equal("fail", Connection.Properties["UserStatus"]);
        Assert.Equal("", Connection.Properties["PrimaryStreamServer"]);
    }

    [Fact]
    public void RecoveryBringsSymbolsToListeners()
    {
        using var feed = new Feed();
        feed.Server.ListenHttp(Feed.ProxyPort);
        // The client listens over UDP but nothing is pushed, so its quotes can come only from
        // recovering RecoverySymbols over TCP port 7500.
        feed.Server.ListenTcp(7500);
        Connection.Mode = ConnectionMode.UDPListener;
        Connection.Port = (ushort)Feed.FreePort();
        Connection.Properties["RecoverySymbols"] = "ESH7,IBM";
        var client = new Client();
        var recovered = new ConcurrentDictionary<string, float>();
        client.NewQuote += (s, e) => recovered[e.Quote.Symbol] = e.Quote.Sessions["previous"].Last;
        client.Symbols = "ESH7,IBM";
        Assert.True(Feed.WaitFor(() => recovered.Count == 2));
        Assert.Equal(5810.25f, recovered["ESH7"]);
        Assert.Equal(231.4f, recovered["IBM"]);
    }

    [Fact]
    public void SecondLoginLocksTheFirstOut()
    {
        using var feed = new Feed();
        var statuses = new ConcurrentQueue<Status>();
        Connection.StatusChangeEventHandler handler = (s, e) => statuses.Enqueue(e.NewStatus);
        Connection.StatusChange += handler;
        try
        {
            var client = new Client();
            var errors = new ConcurrentQueue<Error>();
            client.Error += (s, e) => errors.Enqueue(e.Error);
            client.Symbols = "ESH7";
            Assert.True(Feed.WaitFor(() => client.GetQuote("ESH7") != null));
            // A second raw TCP connection reads the server's first line, then logs in with the
            // same account.
            using var other = new TcpClient("127.0.0.1", feed.Port);
            var reader = new StreamReader(other.GetStream(), Encoding.ASCII);
            reader.ReadLine();
            other.GetStream().Write(Encoding.ASCII.GetBytes("login user:pass version=2\n"));
            Assert.StartsWith("Successful login", reader.ReadLine());

            // The first client then sees an Error status, ClientLockout set, and exactly one
            // ServerLockout error.
            Assert.True(Feed.WaitFor(() => statuses.Contains(Status.Error)));
            Assert.Equal(true, Connection.Properties["ClientLockout"]);
            Assert.Equal(new[] { Error.ServerLockout }, errors);
            // Even after three seconds no retry has started, and the last status is Disconnected.
            Thread.Sleep(3000);
            Assert.DoesNotContain(Status.Retrying, statuses);
            Assert.Equal(Status.Disconnected, statuses.Last());
        }
        finally { Connection.StatusChange -= handler; }
    }
}
