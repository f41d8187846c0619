/*
 * Drives the historical request classes against a Feed's HTTP server loaded with the History text.
 * The tests check that each request type filters, aggregates, orders and parses records as
 * expected, in both CSV and XML download formats. The shared Request helper loads History into the
 * server, binds an HTTP listener, and points the request at it with the connection's credentials;
 * each request is passed through it before GetResponse or BeginResponse. HistoricalRequestTests
 * reuses that helper for further request types and for asynchronous delivery, cancellation and
 * failing servers. Record parsing is also checked directly, including under a German culture.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using velroria.Historical.Client;
using Xunit;
using Record = velroria.HistoricalData.Record;

public class HistoricalTests
{
    /// <summary>
    /// Rows are ticks (timestamp, price, size, session letter), minute and daily bars (open, high,
    /// low, close, volume, with one more column on daily rows) and events (type, value); every
    /// expected number in these tests is derived from them.
    /// </summary>
    public const string History = """
        tick,ESH7,2026-12-10 09:30:01,5812.25,3,G
        tick,ESH7,2026-12-10 09:30:20,5813.50,5,G
        tick,ESM7,2026-12-10 09:30:02,5864.25,2,G
        tick,ESH7,2026-12-10 09:31:05,5812.00,6,G
        minute,ESH7,2026-12-10 09:30,5812.25,5813.50,5811.75,5811.75,12
        minute,ESH7,2026-12-10 09:31,5812.00,5812.50,5811.50,5812.25,6
        minute,ESH7,2026-12-10 09:32,5812.25,5814.00,5812.00,5813.75,9
        minute,ESH7,2026-12-10 09:33,5813.75,5814.25,5813.00,5813.00,4
        minute,ESM7,2026-12-10 09:30,5864.00,5864.50,5863.75,5864.25,3
        minute,ESM7,2026-12-10 09:33,5864.25,5865.00,5864.25,5865.00,2
        daily,IBM,2026-11-27,228.00,229.50,227.80,229.10,3000000,0
        daily,IBM,2026-11-30,229.10,231.00,228.90,230.40,4000000,0
        daily,IBM,2026-12-01,230.40,232.20,230.00,231.90,3500000,0
        daily,IBM,2026-12-02,231.90,232.00,229.70,230.10,3300000,0
        event,IBM,2026-11-09,dividend,1.68
        event,IBM,2026-10-21,earnings,2.65
        event,IBM,2026-06-01,split,2:1
        """;

    /// <summary>
    /// Returns the same request object it was given, so callers can assign further properties on
    /// the result.
    /// </summary>
    public static T Request<T>(Feed feed, T request) where T : Request
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, History);
        // The history is loaded before the file is deleted, so the server still has a file to
        // read.
        feed.Server.LoadHistory(file);
        File.Delete(file);
        // Port 0 lets the listener choose a port, and the returned number becomes the request's
        // host:port server.
        request.Server = "127.0.0.1:" + feed.Server.ListenHttp(0);
        request.Username = "user";
        // Copying the connection's current password keeps requests valid on feeds created with
        // another password, such as one containing an ampersand, which is a separator in a query
        // string.
        request.Password = velroria.Connection.Password;
        return request;
    }

    [Fact]
    public void TicksInRangeInCsvAndXml()
    {
        using var feed = new Feed(password: "p&ss");
        // A start of 09:30:10 excludes the 09:30:01 tick, leaving the 09:30:20 and 09:31:05 ESH7
        // ticks checked below in both formats.
        var request = Request(feed, new TickRequest { Symbol = "ESH7", Start = new DateTime(2026, 12, 10, 9, 30, 10), End = new DateTime(2026, 12, 10, 10, 0, 0) });
        foreach (DownloadFormat format in new[] { DownloadFormat.Csv, DownloadFormat.Xml })
        {
            request.DownloadFormat = format;
            var ticks = request.GetResponse().Cast<Tick>().ToList();
            Assert.Equal(new[] { 5813.5f, 5812f }, ticks.Select(t => t.Price));
            Assert.Equal(new[] { 5, 6 }, ticks.Select(t => t.Size));
            Assert.Equal((new DateTime(2026, 12, 10, 9, 30, 20), (byte)10, 'G'), (ticks[0].Timestamp, ticks[0].Day, ticks[0].Session));
            Assert.Equal(5813.5f, ticks[0].Fields["Price"]);
        }

        // With the start cleared, all four ticks of the pattern come back. The default order
        // follows the History rows, while ascending order groups ESH7's three ticks before the
        // single ESM7 tick.
        request.Symbol = "ES*1";
        request.Start = DateTime.MinValue;
        request.DownloadFormat = DownloadFormat.Csv;
        Assert.Equal(new[] { "ESH7", "ESH7", "ESM7", "ESH7" }, request.GetResponse().Cast<TickEx>().Select(t => t.Symbol));
        request.SortOrder = SortOrder.Ascending;
        var all = request.GetResponse().Cast<TickEx>().ToList();
        Assert.Equal(new[] { "ESH7", "ESH7", "ESH7", "ESM7" }, all.Select(t => t.Symbol));
        Assert.Equal("ESM7", all[3].Fields["Symbol"]);
    }

    [Fact]
    public void MinuteBarsByIntervalOrderAndFormat()
    {
        using var feed = new Feed();
        // An interval of 2 merges adjacent minutes. 09:30 and 09:31 give open 5812.25, high
        // max(5813.50, 5812.50), low min(5811.75, 5811.50), close 5812.25 and volume 12 + 6 = 18;
        // 09:32 and 09:33 close at 5813.
        var request = Request(feed, new MinuteRequest { Symbol = "ESH7", Interval = 2 });
        foreach (DownloadFormat format in new[] { DownloadFormat.Csv, DownloadFormat.Xml })
        {
            request.DownloadFormat = format;
            var bars = request.GetResponse().Cast<Minute>().ToList();
            Assert.Equal(new[] { new DateTime(2026, 12, 10, 9, 30, 0), new DateTime(2026, 12, 10, 9, 32, 0) }, bars.Select(b => b.Timestamp));
            Assert.Equal((5812.25f, 5813.5f, 5811.5f, 5812.25f, 18), (bars[0].Open, bars[0].High, bars[0].Low, bars[0].Close, bars[0].Volume));
            Assert.Equal(5813f, bars[1].Fields["Close"]);
        }

        request.Interval = 1;
        request.DownloadFormat = DownloadFormat.Csv;
        // Descending order with MaxRecords 2 returns the newest two one-minute bars, 09:33 then
        // 09:32.
        request.SortOrder = SortOrder.Descending;
        request.MaxRecords = 2;
        Assert.Equal(new[] { 33, 32 }, request.GetResponse().Cast<Minute>().Select(b => b.Timestamp.Minute));

        // Starting at 09:33 leaves one bar per contract, closing at 5813 for ESH7 and 5865 for
        // ESM7.
        var wildcard = Request(feed, new MinuteRequest { Symbol = "ES*2", Start = new DateTime(2026, 12, 10, 9, 33, 0) });
        var records = wildcard.GetResponse().Cast<IntradayRecord>().ToList();
        Assert.Equal(new[] { ("ESH7", 5813f), ("ESM7", 5865f) }, records.Select(r => (r.Symbol, r.Close)));

        var formT = Request(feed, new FormTMinuteRequest { Symbol = "ESM7" });
        Assert.Equal(new[] { 5864.25f, 5865f }, formT.GetResponse().Cast<IMinute>().Select(b => b.Close));
    }

    [Fact]
    public void EndOfDayBarsDailyWeeklyMonthly()
    {
        using var feed = new Feed();
        // Starting on November 30 drops the November 27 row.
        var request = Request(feed, new EODRequest(EODData.Daily) { Symbol = "IBM", Start = new DateTime(2026, 11, 30) });
        var daily = request.GetResponse().Cast<EODRecord>().ToList();
        Assert.Equal(new[] { 230.4f, 231.9f, 230.1f }, daily.Select(d => d.Close));
        Assert.Equal(("IBM", new DateTime(2026, 11, 30), 229.1f, 231f, 228.9f, 4000000), (daily[0].Symbol, daily[0].Timestamp, daily[0].Open, daily[0].High, daily[0].Low, daily[0].Volume));

        // November 27 forms a week on its own. November 30 through December 2 combine into open
        // 229.10, high 232.20, low 228.90, close 230.10, and volume 4000000 + 3500000 + 3300000 =
        // 10800000.
        request.Data = EODData.Weekly;
        request.Start = DateTime.MinValue;
        var weekly = request.GetResponse().Cast<EODRecord>().ToList();
        Assert.Equal(new[] { (228f, 229.5f, 227.8f, 229.1f, 3000000), (229.1f, 232.2f, 228.9f, 230.1f, 10800000) }, weekly.Select(w => (w.Open, w.High, w.Low, w.Close, w.Volume)));

        // Monthly bars carry the date of their first row and sum volume per month: 3000000 +
        // 4000000 = 7000000 for November, and 3500000 + 3300000 = 6800000 for December.
        request.Data = EODData.Monthly;
        var monthly = request.GetResponse().Cast<EODRecord>().ToList();
        Assert.Equal(new[] { (new DateTime(2026, 11, 27), 230.4f, 7000000), (new DateTime(2026, 12, 1), 230.1f, 6800000) }, monthly.Select(m => (m.Timestamp, m.Close, m.Volume)));
        // The expected value is a long because a boxed long only equals another long.
        Assert.Equal(6800000L, monthly[1].Fields["Volume"]);
    }

    [Fact]
    public void ServerErrorLineThrows()
    {
        using var feed = new Feed();
        var request = Request(feed, new MinuteRequest { Symbol = "NOPE" });
        // The server's error line becomes the exception message word for word.
        Assert.Equal("Error: unknown symbol NOPE", Assert.Throws<HistoricalServerException>(() => request.GetResponse()).Message);
        request.Symbol = "ESH7";
        request.Password = "wrong";
        Assert.StartsWith("Error: invalid", Assert.Throws<HistoricalServerException>(() => request.GetResponse()).Message);

        CultureInfo culture = CultureInfo.CurrentCulture;
        // A German culture uses a comma as the decimal separator; each failing request type must
        // leave CurrentCulture as it found it after throwing.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            foreach (Request failing in new Request[] { new EODRequest(EODData.Daily), new MinuteRequest(), new TickRequest(), new LatestMinutesRequest(), new MinuteDateRangeRequest(), new EventRequest() })
            {
                // Request returns the same instance, so this sets the symbol on failing itself.
                Request(feed, failing).Symbol = "NOPE";
                Assert.Throws<HistoricalServerException>(() => failing.GetResponse());
                Assert.Equal("de-DE", CultureInfo.CurrentCulture.Name);
            }
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void LegacyRecordParsesCsvAndXml()
    {
        // The legacy Record reads month/day/year dates and takes fields in the order symbol, date,
        // open, high, low, close, volume, open interest.
        var csv = new Record("IBM,12/01/2026,230.40,232.20,230.00,231.90,3500000,12");
        Assert.Equal(("IBM", new DateTime(2026, 12, 1), 230.4f, 232.2f, 230f, 231.9f, 3500000, 12), (csv.Symbol, csv.Date, csv.Open, csv.High, csv.Low, csv.Close, csv.Volume, csv.OpenInterest));
        // With only three fields the third is read as the close, and a time after the date is
        // accepted.
        Assert.Equal(231.9f, new Record("IBM,12/01/2026 16:00:00,231.90").Close);

        var doc = new XmlDocument();
        doc.LoadXml("<data><quote symbol=\"IBM\" date=\"12/02/2026\" open=\"231.9\" high=\"232\" low=\"229.7\" last=\"230.1\" volume=\"3300000\"/><tick date=\"12/10/2026\" time=\"09:30:06\" price=\"231.53\" size=\"200\"/></data>");
        var quote = new Record((XmlElement)doc.DocumentElement.ChildNodes[0]);
        Assert.Equal(("IBM", new DateTime(2026, 12, 2), 230.1f, 3300000), (quote.Symbol, quote.Date, quote.Close, quote.Volume));
        // A tick element joins its date and time attributes and maps price to Close and size to
        // Volume; Fields uses lowercase keys here.
        var tick = new Record((XmlElement)doc.DocumentElement.ChildNodes[1]);
        Assert.Equal((new DateTime(2026, 12, 10, 9, 30, 6), 231.53f, 200), (tick.Date, tick.Close, tick.Volume));
        Assert.Equal(231.53f, tick.Fields["close"]);
        doc.LoadXml("<data><minute timestamp=\"2026-12-10 09:30:01\" day=\"10\" session=\"G\" price=\"5812.25\" size=\"3\"/><tick timestamp=\"2026-12-10 09:30:01\" day=\"10\" session=\"G\" price=\"x\" size=\"3\"/></data>");
        // Tick rejects both an element with a different name and an unparsable price with a plain
        // Exception, which Assert.Throws matches only exactly.
        Assert.Throws<Exception>(() => new Tick((XmlElement)doc.DocumentElement.ChildNodes[0]));
        Assert.Throws<Exception>(() => new Tick((XmlElement)doc.DocumentElement.ChildNodes[1]));

        var eod = new EODRecord("IBM,2026-12-01,230.40,232.20,230.00,231.90,3500000,12");
        Assert.Equal(eod.Fields.FieldNames.Select(f => eod.Fields[f]), eod.Fields.Cast<object>());

        CultureInfo culture = CultureInfo.CurrentCulture;
        // Under de-DE these values parse correctly only if the parsers ignore the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(5812.25f, new Tick("2026-12-10 09:30:01,10,G,5812.25,3").Price);
            Assert.Equal(230.4f, new Record("IBM,12/01/2026,230.40").Close);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

/// <summary>
/// Covers the remaining request types, the server chosen from user settings, and asynchronous
/// delivery, cancellation and failure, using the History data through HistoricalTests.Request.
/// </summary>
public class HistoricalRequestTests
{
    static T Request<T>(Feed feed, T request) where T : Request => HistoricalTests.Request(feed, request);

    [Fact]
    public void LatestAndNearbyBars()
    {
        using var feed = new Feed();
        // Without MaxRecords, each symbol yields only its newest bar, which is 09:33 for both.
        var latest = Request(feed, new LatestMinutesRequest { Symbol = "ESH7,ESM7" });
        Assert.Equal(new[] { ("ESH7", 33, 5813f), ("ESM7", 33, 5865f) }, latest.GetResponse().Cast<IntradayRecord>().Select(r => (r.Symbol, r.Timestamp.Minute, r.Close)));
        latest.MaxRecords = 2;
        // With MaxRecords 2, each symbol gets its last two bars, oldest first: 09:32 and 09:33 for
        // ESH7, and 09:30 and 09:33 for ESM7, which has no bars in between.
        Assert.Equal(new[] { 32, 33, 30, 33 }, latest.GetResponse().Cast<IntradayRecord>().Select(r => r.Timestamp.Minute));

        var eod = Request(feed, new LatestEODRequest(EODData.Daily) { Symbol = "IBM" });
        Assert.Equal(new[] { (new DateTime(2026, 12, 2), 230.1f) }, eod.GetResponse().Cast<EODRecord>().Select(r => (r.Timestamp, r.Close)));
        eod.MaxRecords = 2;
        Assert.Equal(new[] { (new DateTime(2026, 12, 1), 231.9f), (new DateTime(2026, 12, 2), 230.1f) }, eod.GetResponse().Cast<EODRecord>().Select(r => (r.Timestamp, r.Close)));

        // From 09:31:40 the request returns the 09:32 bar, 20 seconds later, rather than the 09:31
        // bar, 40 seconds earlier.
        var nearby = Request(feed, new NearbyMinuteRequest { Symbol = "ESH7", Start = new DateTime(2026, 12, 10, 9, 31, 40) });
        Assert.Equal(new[] { (new DateTime(2026, 12, 10, 9, 32, 0), 5813.75f) }, nearby.GetResponse().Cast<IntradayRecord>().Select(r => (r.Timestamp, r.Close)));
    }

    [Fact]
    public void DateRangesAndEvents()
    {
        using var feed = new Feed();
        var minutes = Request(feed, new MinuteDateRangeRequest { Symbol = "ESH7,ESM7" });
        Assert.Equal(new[] { ("ESH7", new DateTime(2026, 12, 10)), ("ESM7", new DateTime(2026, 12, 10)) }, minutes.GetResponse().Cast<DateRange>().Select(r => (r.Symbol, r.Start)));
        var days = Request(feed, new EODDateRangeRequest { Symbol = "IBM" });
        // IBM's daily range runs from its first row, November 27, to its last, December 2.
        Assert.Equal(new[] { (new DateTime(2026, 11, 27), new DateTime(2026, 12, 2)) }, days.GetResponse().Cast<DateRange>().Select(r => (r.Start, r.End)));

        // Ascending order puts the June split before the November dividend; earnings are left out
        // because they are not requested.
        var events = Request(feed, new EventRequest { Symbol = "IBM", Dividends = true, Splits = true, SortOrder = SortOrder.Ascending });
        Assert.Equal(new[] { ("split", "2:1"), ("dividend", "1.68") }, events.GetResponse().Cast<Event>().Select(e => (e.Type, e.Value)));
        events.Splits = false;
        events.Earnings = true;
        Assert.Equal(new[] { "earnings", "dividend" }, events.GetResponse().Cast<Event>().Select(e => e.Type));
    }

    [Fact]
    public void ServerFromUserSettingsOrTheDefaultHost()
    {
        using var feed = new Feed();
        string file = Path.GetTempFileName();
        File.WriteAllText(file, HistoricalTests.History);
        feed.Server.LoadHistory(file);
        File.Delete(file);
        // Once the server listens on the proxy port, RefreshUserInfo yields settings that name it
        // as the historical server.
        feed.Server.ListenHttp(Feed.ProxyPort);
        velroria.Connection.RefreshUserInfo();
        Assert.Equal("127.0.0.1:" + Feed.ProxyPort, velroria.Connection.Properties["PrimaryHistoricalServer"]);
        // No Server is set, so the query string is built from that setting.
        var request = new MinuteRequest { Symbol = "ESM7" };
        Assert.StartsWith("http://127.0.0.1:" + Feed.ProxyPort + "/queryminutes.ashx?", request.QueryString);
        Assert.Equal(new[] { 5864.25f, 5865f }, request.GetResponse().Cast<Minute>().Select(m => m.Close));

        // Changing the username away and back resets the fetched settings, as the zero
        // UserMaxSymbols shows, and the query string falls back to the default host; the same
        // closes still come back.
        velroria.Connection.Username = "other";
        velroria.Connection.Username = "user";
        Assert.Equal(0, velroria.Connection.Properties["UserMaxSymbols"]);
        Assert.StartsWith("http://history.example/historical/queryminutes.ashx?", request.QueryString);
        Assert.Equal(new[] { 5864.25f, 5865f }, request.GetResponse().Cast<Minute>().Select(m => m.Close));
    }

    [Fact]
    public void AsynchronousDeliveryInBatches()
    {
        using var feed = new Feed();
        // Batches of three records over ESH7's four minute bars give one batch of 3 and one of 1.
        var request = Request(feed, new MinuteRequest { Symbol = "ESH7", BatchSize = 3, BatchUnits = BatchUnits.Records });
        var batches = new List<List<IRecord>>();
        var statuses = new List<RequestStatus>();
        request.NewRecord += (s, e) => batches.Add(e.Records);
        request.StatusChange += (s, e) => statuses.Add(e.CurrentState);
        request.BeginResponse();
        Assert.True(Feed.WaitFor(() => request.Status == RequestStatus.Successful));
        Assert.Equal(new[] { RequestStatus.Started, RequestStatus.Prepared, RequestStatus.Executing, RequestStatus.Receiving }, statuses.Take(4));
        Assert.Equal(new[] { 3, 1 }, batches.Select(b => b.Count));
        Assert.Equal(request.GetResponse().Cast<Minute>().Select(m => (m.Timestamp, m.Close)), batches.SelectMany(b => b).Cast<Minute>().Select(m => (m.Timestamp, m.Close)));
    }

    [Fact]
    public void CancelEndsTheRequest()
    {
        using var feed = new Feed();
        var request = Request(feed, new TickRequest { Symbol = "ES*1", BatchSize = 1 });
        int batches = 0;
        // Interlocked guards the counter because NewRecord may run on a worker thread; cancelling
        // inside the first batch must stop all later batches.
        request.NewRecord += (s, e) => { if (Interlocked.Increment(ref batches) == 1) request.Cancel(); };
        request.BeginResponse();
        Assert.True(Feed.WaitFor(() => request.Status == RequestStatus.Canceled, 10));
        Assert.Equal(1, batches);
    }

    [Fact]
    public void AsynchronousServerErrorSetsTheMessage()
    {
        using var feed = new Feed();
        var request = Request(feed, new EODRequest(EODData.Daily) { Symbol = "NOPE" });
        request.BeginResponse();
        Assert.True(Feed.WaitFor(() => request.Status == RequestStatus.Error));
        Assert.Equal("Error: unknown symbol NOPE", request.ErrorMessage);

        var refused = Request(feed, new TickRequest { Symbol = "ESH7" });
        refused.Server = "127.0.0.1:" + Feed.FreePort();
        refused.BeginResponse();
        Assert.True(Feed.WaitFor(() => refused.Status == RequestStatus.Error));

        var invalid = Request(feed, new TickRequest());
        // The missing symbol is reported without waiting: the status and message are already set
        // when BeginResponse returns.
        invalid.BeginResponse();
        Assert.Equal((RequestStatus.Error, "A valid symbol is required"), (invalid.Status, invalid.ErrorMessage));

        // A bare listener stands in as the server so the test controls the exact HTTP response
        // bytes.
        var cutting = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        cutting.Start();
        // Accepts one connection and reads until a read returns fewer than 4096 bytes, so the
        // request is consumed. It then sends a 200 response with the given Content-Length and
        // body; disposing the socket closes the connection.
        void Answer(int length, string body)
        {
            using var socket = cutting.AcceptSocket();
            while (socket.Available == 0 || socket.Receive(new byte[4096]) == 4096) Thread.Sleep(20);
            socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + length + "\r\n\r\n" + body));
        }
        try
        {
            var cut = Request(feed, new TickRequest { Symbol = "ESH7" });
            cut.Server = "127.0.0.1:" + ((IPEndPoint)cutting.LocalEndpoint).Port;
            // BeginResponse comes first because Answer blocks in AcceptSocket until the request
            // connects.
            cut.BeginResponse();
            // The body is 35 bytes against a declared 1000, so the connection closes mid-body and
            // the request must end in Error.
            Answer(1000, "2026-12-10 09:30:01,10,G,5812.25,3\n");
            Assert.True(Feed.WaitFor(() => cut.Status == RequestStatus.Error, 5));

            var brief = Request(feed, new MinuteDateRangeRequest { Symbol = "ESH7" });
            brief.Server = cut.Server;
            // GetResponse blocks the test thread, so the answer is served from another task; here
            // the body matches its 6-byte length exactly, and the error line must still throw.
            Task answered = Task.Run(() => Answer(6, "Error\n"));
            Assert.Throws<HistoricalServerException>(() => brief.GetResponse());
            answered.Wait();
        }
        finally { cutting.Stop(); }
    }
}
