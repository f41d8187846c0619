/*
 * Subscribes clients to a per-test Feed and checks the quotes they receive: final prices and sizes
 * for ESH7 and IBM, the error path for a bad password, and which contracts a wildcard pattern
 * pulls in. Each test creates the Feed in a using declaration so it is disposed when the test
 * ends. Quotes arrive through events, so tests collect them in concurrent collections and poll
 * with Feed.WaitFor instead of asserting at once.
 */
using System.Collections.Concurrent;
using velroria;
using velroria.Net;
using Xunit;

public class FeedTests
{
    [Fact]
    public void QuotesOverTcpMatchTheDataFile()
    {
        using var feed = new Feed();
        var client = new Client();
        var seen = new ConcurrentBag<string>();
        client.NewQuote += (s, e) => seen.Add(e.Quote.Symbol);
        client.Symbols = "ESH7,IBM";

        // the data file's last event is the ESH7 bid size of 15
        Assert.True(Feed.WaitFor(() => client.GetQuote("ESH7")?.BidSize == 15 && client.GetQuote("IBM")?.Sessions["combined"].Volume == 300));
        Quote es = client.GetQuote("ESH7");
        Session combined = es.Sessions["combined"];
        Assert.Equal((5812.25f, 5812f, 5812.25f, 5813.5f, 5811.75f, 5812.25f, 18u), (combined.Last, es.Bid, es.Ask, combined.High, combined.Low, combined.Open1, combined.Volume));
        Assert.Equal((15u, 9u), (es.BidSize, es.AskSize));
        Assert.Equal(5810.25f, es.Sessions["previous"].Last);
        Quote ibm = client.GetQuote("IBM");
        Assert.Equal((231.6f, 231.52f, 231.55f, 231.4f), (ibm.Sessions["combined"].Last, ibm.Bid, ibm.Ask, ibm.Sessions["previous"].Last));
        Assert.Contains("ESH7", seen);
        Assert.Contains("IBM", seen);
        // ESM7 is never subscribed, so no quote for it may reach this client.
        Assert.DoesNotContain("ESM7", seen);
    }

    [Fact]
    public void WrongPasswordGivesErrorAndNoQuote()
    {
        using var feed = new Feed();
        // Connection.Password is static, so this value applies to every client created afterwards
        // in this test.
        Connection.Password = "wrong";
        var statuses = new ConcurrentBag<Status>();
        Connection.StatusChangeEventHandler handler = (s, e) => statuses.Add(e.NewStatus);
        // StatusChange is a static event; the finally block detaches the handler so it stops
        // collecting statuses once the test ends.
        Connection.StatusChange += handler;
        try
        {
            var client = new Client();
            int quotes = 0;
            var errors = new ConcurrentQueue<Error>();
            client.NewQuote += (s, e) => quotes++;
            client.Error += (s, e) => errors.Enqueue(e.Error);
            client.Symbols = "ESH7";
            Assert.True(Feed.WaitFor(() => statuses.Contains(Status.Error)));
            // Gives any late quote time to arrive before asserting that none came.
            Thread.Sleep(500);
            Assert.Equal(0, quotes);
            Assert.Contains(Error.ConnectionFailure, errors);
        }
        finally { Connection.StatusChange -= handler; }
    }

    [Fact]
    public void WildcardSubscribesTheNearestContracts()
    {
        using var feed = new Feed();
        var client = new Client();
        var seen = new ConcurrentDictionary<string, float>();
        client.NewQuote += (s, e) => seen[e.Quote.Symbol] = e.Quote.Sessions["combined"].Last;
        // The asserts below show what this pattern selects: ESH7 and ESM7, but not ESU7.
        client.Symbols = "ES*2";
        Assert.True(Feed.WaitFor(() => seen.TryGetValue("ESH7", out float h) && h == 5812.25f && seen.TryGetValue("ESM7", out float m) && m == 5864.25f));
        Assert.False(seen.ContainsKey("ESU7"));

        int changes = 0;
        client.SymbolsChanged += (s, e) => changes++;
        // Assigning the same symbol string again must not raise SymbolsChanged.
        client.Symbols = "ES*2";
        Assert.Equal(0, changes);
        var other = new Client();
        var third = new ConcurrentDictionary<string, float>();
        other.NewQuote += (s, e) => third[e.Quote.Symbol] = e.Quote.Sessions["combined"].Last;
        // A second client with a wider pattern list does receive ESU7, at 5917.
        other.Symbols = "ES*,ES*3";
        Assert.True(Feed.WaitFor(() => third.TryGetValue("ESU7", out float u) && u == 5917f));
    }
}
