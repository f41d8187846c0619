/*
 * Drives the RTD server the way a spreadsheet host would: a fake host receives update and status
 * callbacks, topics are attached through ConnectData, and values are read back through
 * RefreshData. Control commands go through topic id 0 with "[RtdServerCmd]" and return a status or
 * error string. A Feed instance supplies the port the server connects to, and Feed.WaitFor polls
 * until asynchronous results appear.
 */
using System.Collections.Concurrent;
using BrisaNix.RTD;
using velroria;
using Xunit;

public class RtdTests
{
    /// <summary>
    /// Counts UpdateNotify calls with Interlocked and queues each new status in a concurrent queue,
    /// so the test thread can poll both while the server raises callbacks.
    /// </summary>
    sealed class Host : IRTDUpdateEvent, IBrisaNixRtdServerEvents
    {
        public int Updates;
        public ConcurrentQueue<string> Statuses = new ConcurrentQueue<string>();
        public int HeartbeatInterval { get; set; }
        public void UpdateNotify() => Interlocked.Increment(ref Updates);
        public void Disconnect() { }
        public void StatusChange(string previousStatus, string newStatus) => Statuses.Enqueue(newStatus);
    }

    /// <summary>
    /// Wraps the two strings in the object array that ConnectData takes by ref. newValues is reset
    /// first, so the caller sees only what this call reports.
    /// </summary>
    static object Connect(RTDServer server, int id, string a, string b, out bool newValues)
    {
        object[] strings = { a, b };
        newValues = false;
        return server.ConnectData(id, ref strings, ref newValues);
    }

    static Dictionary<int, object> Refresh(RTDServer server)
    {
        int count = 0;
        // RefreshData sets count and returns a 2-by-count array whose row 0 holds topic ids and
        // row 1 their values; the dictionary pairs them by column.
        object[,] data = server.RefreshData(ref count);
        return Enumerable.Range(0, count).ToDictionary(i => (int)data[0, i], i => data[1, i]);
    }

    [Fact]
    public void HostSeesLiveValuesThroughTheRtdServer()
    {
        using var feed = new Feed();
        Connection.Port = 0;
        var host = new Host();
        var server = new RTDServer();
        server.ServerStart(host);
        // The port is set after ServerStart and before the start command, which connects to
        // 127.0.0.1.
        server.Port = feed.Port;
        Assert.Equal("status=Started", Connect(server, 0, "[RtdServerCmd]", "cmd=start;username=user;password=pass;server=127.0.0.1;mode=TCPClient", out _));
        string[][] topics = { new[] { "ESH7", "Last" }, new[] { "ESH7", "Bid" }, new[] { "ESH7", "Volume" }, new[] { "IBM", "Last" }, new[] { "IBM", "Bid" }, new[] { "IBM", "Volume" }, new[] { "ES*2", "Last" } };
        for (int i = 0; i < topics.Length; i++) Connect(server, i + 1, topics[i][0], topics[i][1], out _);
        // Values are listed in topic-id order 1 to 7, matching the OrderBy in the wait below.
        object[] expected = { 5812.25f, 5812f, 18u, 231.6f, 231.52f, 300u, 5864.25f };

        // Polls until the host has been notified at least once and every topic's refreshed value
        // matches.
        Assert.True(Feed.WaitFor(() => host.Updates > 0 && Refresh(server).OrderBy(p => p.Key).Select(p => p.Value).SequenceEqual(expected)));
        Assert.Equal("status=Stopped", Connect(server, 0, "[RtdServerCmd]", "cmd=stop", out _));
        server.ServerTerminate();
    }

    [Fact]
    public void BadTopicsAndCommandsAnswerWithTheirErrors()
    {
        using var feed = new Feed();
        var host = new Host();
        var server = new RTDServer();
        server.ServerStart(host);
        // An unknown field name returns an empty string and reports no new values.
        Assert.Equal("", Connect(server, 1, "ESH7", "NoSuchField", out bool newValues));
        Assert.False(newValues);
        // A pair without '=', a repeated key and a missing cmd each return their own error string.
        Assert.Equal("Error: invalid command format", Connect(server, 0, "[RtdServerCmd]", "cmd=start;username", out _));
        Assert.Equal("Error: duplicate key 'cmd' in command key/value pairs", Connect(server, 0, "[RtdServerCmd]", "cmd=start;cmd=stop", out _));
        Assert.Equal("Error: no command specified", Connect(server, 0, "[RtdServerCmd]", "username=user", out _));

        server.Port = feed.Port;
        int id = server.RegisterClient(host);
        Connect(server, 0, "[RtdServerCmd]", "cmd=start;username=user;password=pass;server=127.0.0.1;mode=TCPClient", out _);
        Connect(server, 2, "ESH7", "Last", out _);
        Assert.True(Feed.WaitFor(() => host.Statuses.Contains("Connected")));
        // Statuses are queued in arrival order, so Connecting must come before Connected.
        Assert.Equal("Connecting", host.Statuses.First());
        server.UnregisterClient(id);
        int seen = host.Statuses.Count;
        Connect(server, 0, "[RtdServerCmd]", "cmd=stop", out _);
        // Once the host is unregistered, stopping must add no status. The sleep gives any late
        // callback time to arrive before the recount.
        Thread.Sleep(1500);
        Assert.Equal(seen, host.Statuses.Count);
        server.RegisterClient(host);
        server.ServerTerminate();

        var next = new RTDServer();
        var nextHost = new Host();
        next.ServerStart(nextHost);
        next.Port = feed.Port;
        next.RegisterClient(nextHost);
        Connect(next, 0, "[RtdServerCmd]", "cmd=start;username=user;password=pass;server=127.0.0.1;mode=TCPClient", out _);
        Connect(next, 2, "ESH7", "Last", out _);
        Assert.True(Feed.WaitFor(() => nextHost.Statuses.Contains("Connected")));
        // The first host's count stays the same while a second server connects, so status changes
        // from one server do not reach a host registered with another.
        Assert.Equal(seen, host.Statuses.Count);
        Connect(next, 0, "[RtdServerCmd]", "cmd=stop", out _);
        next.ServerTerminate();
    }
}
