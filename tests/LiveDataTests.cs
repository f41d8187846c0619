/*
 * Checks the streaming data kinds beyond plain quotes: book levels for a symbol prefixed with "!",
 * and per-price volume for one prefixed with "@". It also covers OHLC bars under streaming version
 * 3, raw, end-of-day and timestamp messages, client filters, and the static connection cache and
 * properties. Each test subscribes clients on a fresh Feed and waits with Feed.WaitFor for a known
 * final value. It then compares client results with what the static Connection holds.
 */
using System.Collections.Concurrent;
using System.Text;
using velroria;
using velroria.Net;
using velroria.Parser;
using Xunit;
using Stream = velroria.Parser.Stream;

public class LiveDataTests
{
    [Fact]
    public void BookQuotesCarryTheBookLevels()
    {
        using var feed = new Feed();
        var client = new Client();
        int books = 0;
        client.NewBookQuote += (s, e) => Interlocked.Increment(ref books);
        client.Symbols = "!ESH7";
        Assert.True(Feed.WaitFor(() => client.GetBookQuote("ESH7")?.BidSizes?[0] == 15));
        BookQuote book = client.GetBookQuote("ESH7");
        Assert.Equal(new[] { 5812f, 5811.75f }, book.BidPrices);
        Assert.Equal(new[] { 15u, 20u }, book.BidSizes);
        Assert.Equal(new[] { 5812.25f, 5812.5f }, book.AskPrices);
        Assert.Equal(new[] { 9u, 17u }, book.AskSizes);
        // The client and the static Connection hand out the same cached BookQuote object.
        Assert.Same(book, Connection.GetBookQuote("ESH7"));
        Assert.Equal("5812.25", book.FormatValue(book.AskPrices[0], NumericFormat.Default));
        Assert.True(books > 0);
    }

    [Fact]
    public void CumulativeVolumeAddsTheTradesAtEachPrice()
    {
        using var feed = new Feed();
        var client = new Client();
        client.Symbols = "@ESH7";
        Assert.True(Feed.WaitFor(() => client.GetQuote("ESH7")?.Sessions["combined"].Volume == 18));
        CumulativeVolume volume = client.GetCumulativeVolume("ESH7");
        // The per-price volumes 9 + 5 + 4 add up to the session volume of 18 awaited above.
        Assert.Equal(new Dictionary<float, uint> { [5812.25f] = 9, [5813.5f] = 5, [5811.75f] = 4 }, volume.Values);
        Assert.Equal((5812.25f, 6u, 6u), (volume.Last, volume.LastSize, volume.LastVolume));
    }

    [Fact]
    public void VersionThreeDeliversOhlcBars()
    {
        using var feed = new Feed();
        Connection.Properties["StreamingVersion"] = "3";
        var client = new Client();
        var bars = new ConcurrentQueue<OHLCQuote>();
        client.NewOHLCQuote += (s, e) => bars.Enqueue(e.OHLCQuote);
        client.Symbols = "ESH7=sO";
        Assert.True(Feed.WaitFor(() => bars.Count == 2));
        OHLCQuote first = bars.First();
        Assert.Equal((5812.25f, 5813.5f, 5811.75f, 5811.75f, 12u, 60u), (first.Open, first.High, first.Low, first.Close, first.Volume, first.Interval));
        Assert.Equal(new DateTime(2026, 12, 10, 9, 31, 0), first.Timestamp);
        OHLCQuote last = Connection.GetOHLCQuote("ESH7");
        Assert.Equal((5812.25f, 5812.25f, 6u), (last.Open, last.Close, last.Volume));
        // ClearCache also drops the last OHLC bar kept by the connection.
        Connection.ClearCache();
        Assert.Null(Connection.GetOHLCQuote("ESH7"));

        int changes = 0;
        var quotes = new ConcurrentDictionary<string, float>();
        client.SymbolsChanged += (s, e) => changes++;
        client.NewQuote += (s, e) => quotes[e.Quote.Symbol] = e.Quote.Sessions["combined"].Last;
        client.Symbols = "ESH7=sO,ES*=s,ES*3=s";
        // The second identical assignment raises no SymbolsChanged, so the count stays at 1.
        client.Symbols = "ESH7=sO,ES*=s,ES*3=s";
        Assert.Equal(1, changes);
        // The ES*3 pattern brings ESU7 into the subscription.
        Assert.True(Feed.WaitFor(() => quotes.TryGetValue("ESU7", out float u) && u == 5917f));
    }

    [Fact]
    public void RawEndOfDayAndTimestampEventsArrive()
    {
        using var feed = new Feed();
        // A client with the Raw filter gets message bytes through NewMessage but no NewQuote
        // events, as rawQuotes staying 0 confirms.
        var raw = new Client { Filter = Filter.Raw };
        var quotesClient = new Client();
        var messages = new ConcurrentQueue<byte[]>();
        var eods = new ConcurrentQueue<byte[]>();
        var times = new ConcurrentQueue<DateTime>();
        int rawQuotes = 0;
        raw.NewMessage += (s, e) => messages.Enqueue(e.Message);
        raw.NewQuote += (s, e) => rawQuotes++;
        quotesClient.NewEODMessage += (s, e) => eods.Enqueue(e.Message);
        quotesClient.NewTimestamp += (s, e) => times.Enqueue(e.Timestamp);
        quotesClient.Symbols = "ESH7";
        Assert.True(Feed.WaitFor(() => quotesClient.GetQuote("ESH7") != null));
        // IBM is subscribed on the raw client only after the quotes client has its first ESH7
        // quote.
        raw.Symbols = "IBM";

        Assert.True(Feed.WaitFor(() => eods.Count >= 2 && times.Count > 0));
        // The ESH7 end-of-day message is parsed back with MessageParser and must be an OHLCV
        // message whose values equal the session totals.
        var eod = Assert.IsType<MessageEODOHLCV>(MessageParser.ParseMessage(new Stream(eods.First(m => Encoding.ASCII.GetString(m).Contains("ESH7")))));
        Assert.Equal((5812.25f, 5813.5f, 5811.75f, 5812.25f, 18u), (eod.Open, eod.High, eod.Low, eod.Close, eod.Volume));
        Assert.All(times, t => Assert.Equal(new DateTime(2026, 12, 10), t.Date));
        Assert.Contains(messages, m => Encoding.ASCII.GetString(m).StartsWith("%<QUOTE symbol=\"IBM\""));
        Assert.Contains(messages, m => Encoding.ASCII.GetString(m).StartsWith("\x01" + "2IBM,7"));
        Assert.Equal(0, rawQuotes);
    }

    [Fact]
    public void FiltersDecideWhoReceivesQuotes()
    {
        using var feed = new Feed(delay: 100);
        var subscriber = new Client();
        var unfiltered = new Client();
        var dropped = new Client();
        var unfilteredSymbols = new ConcurrentDictionary<string, bool>();
        int droppedQuotes = 0;
        unfiltered.NewQuote += (s, e) => unfilteredSymbols[e.Quote.Symbol] = true;
        dropped.NewQuote += (s, e) => Interlocked.Increment(ref droppedQuotes);
        subscriber.Symbols = "ESH7,IBM";
        dropped.Symbols = "IBM";
        // Unfiltered receives quotes for symbols other clients subscribe, although it has none of
        // its own; NoFilter receives none, even for its own IBM.
        unfiltered.Filter = Filter.Unfiltered;
        dropped.Filter = Filter.NoFilter;
        // Quotes that reached this client before its filter changed are not counted.
        droppedQuotes = 0;

        Assert.True(Feed.WaitFor(() => subscriber.GetQuote("IBM")?.Sessions["combined"].Volume == 300 && unfilteredSymbols.ContainsKey("ESH7") && unfilteredSymbols.ContainsKey("IBM")));
        Assert.Equal(0, droppedQuotes);

        var statuses = new ConcurrentQueue<Status>();
        Connection.StatusChangeEventHandler handler = (s, e) => statuses.Enqueue(e.NewStatus);
        // The handler is removed right after the two setters, so the Disconnected status must be
        // raised during them.
        Connection.StatusChange += handler;
        unfiltered.Filter = Filter.NoFilter;
        // Once the last symbols are cleared, the cached ESH7 quote is gone as well.
        subscriber.Symbols = "";
        Connection.StatusChange -= handler;
        Assert.Contains(Status.Disconnected, statuses);
        Assert.Null(Connection.GetQuote("ESH7"));
    }

    [Fact]
    public void CacheAndPropertiesBehaveAsDocumented()
    {
        using var feed = new Feed();
        var client = new Client();
        client.Symbols = "ESH7";
        Assert.True(Feed.WaitFor(() => client.GetQuote("ESH7") != null));
        Quote quote = Connection.GetQuote("ESH7");
        Connection.ClearCache();
        Assert.Null(Connection.GetQuote("ESH7"));
        // SetQuote puts the same instance back into the cache.
        Connection.SetQuote(quote);
        Assert.Same(quote, Connection.GetQuote("ESH7"));

        // Names are listed in lowercase, while lookups by mixed-case names still succeed.
        Assert.Contains("streamingversion", Connection.Properties.Names);
        Assert.Equal("2", Connection.Properties["StreamingVersion"]);
        // Each misuse throws a plain Exception with a fixed message: writing a read-only property,
        // setting a streaming version outside the allowed values, or reading or writing an unknown
        // name.
        Assert.Equal("Property is read only", Assert.Throws<Exception>(() => Connection.Properties["UserInfoXml"] = "x").Message);
        Assert.Equal("Invalid property value", Assert.Throws<Exception>(() => Connection.Properties["StreamingVersion"] = "4").Message);
        Assert.Equal("Invalid property", Assert.Throws<Exception>(() => Connection.Properties["NoSuchProperty"]).Message);
        Assert.Equal("Invalid property", Assert.Throws<Exception>(() => Connection.Properties["NoSuchProperty"] = 1).Message);
        // The string is converted to the property's boolean type; the later assignment restores
        // true.
        Connection.Properties["TraceInfo"] = "false";
        Assert.Equal(false, Connection.Properties["TraceInfo"]);
        Connection.Properties["TraceInfo"] = "true";

        // Close also empties the quote cache.
        Connection.Close();
        Assert.Null(Connection.GetQuote("ESH7"));
    }
}
