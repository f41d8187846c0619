/*
 * Checks the message parser end to end: text is turned into ASCII bytes, wrapped in a Stream and
 * handed to MessageParser.ParseMessage, and each test asserts the concrete message type and its
 * fields. Further tests cover the Stream's numeric extractors at the end of the buffer and on
 * overflow, a Symbol whose name is cleared, and Quote.FormatValue under each NumericFormat. Test
 * parallelization is disabled for the whole assembly, so these run one at a time alongside the RTD
 * tests, which set static state such as Connection.Port.
 */
using System.Text;
using velroria;
using velroria.Parser;
using Xunit;
using Stream = velroria.Parser.Stream;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ParserTests
{
    static Message Parse(string text) => MessageParser.ParseMessage(new Stream(Encoding.ASCII.GetBytes(text)));

    [Fact]
    public void HandBuiltMessagesDeserializeIntoTheirFields()
    {
        // Prices arrive as integer strings scaled by the basecode. With basecode "A", bid 583200
        // becomes 5832 and last 583225 becomes 5832.25, so each is divided by 100.
        var refresh = Assert.IsType<MessageRefresh2>(Parse(
            "%<QUOTE symbol=\"ESH7\" mode=\"R\" basecode=\"A\" exchange=\"CME\" bid=\"583200\" bidsize=\"5\" ask=\"583250\" asksize=\"7\">" +
            "<SESSION id=\"combined\" day=\"11\" session=\"G\" timestamp=\"20261211093000\" open=\"580000\" high=\"584000\" low=\"579000\" last=\"583225\" tradesize=\"2\" volume=\"1200\"/>" +
            "<SESSION id=\"previous\" day=\"10\" last=\"579500\" volume=\"900\" openinterest=\"50\"/></QUOTE>"));
        // Exchange "CME" comes back as the single character 'M', and mode "R" lands in Subrecord.
        // Day and Session match the "combined" SESSION element.
        Assert.Equal(("ESH7", 'R', 'M', 5832f, 5u, 5832.5f, 7u), (refresh.Symbol, refresh.Subrecord, refresh.Exchange, refresh.Bid, refresh.BidSize, refresh.Ask, refresh.AskSize));
        Assert.Equal((11, 'G', 5800f, 5840f, 5790f, 5832.25f, 2u, 1200u), (refresh.Day, refresh.Session, refresh.Sessions["combined"].Open, refresh.Sessions["combined"].High,
            refresh.Sessions["combined"].Low, refresh.Sessions["combined"].Last, refresh.Sessions["combined"].TradeSize, refresh.Sessions["combined"].Volume));
        // Sessions is keyed by each element's id attribute, so the "previous" session keeps its
        // own day, last, volume and open interest.
        Assert.Equal((10, 5795f, 900u, 50u), (refresh.Sessions["previous"].Day, refresh.Sessions["previous"].Last, refresh.Sessions["previous"].Volume, refresh.Sessions["previous"].OpenInterest));
        // An exchange attribute holding only a space yields '\0'.
        Assert.Equal('\0', Assert.IsType<MessageRefresh2>(Parse("%<QUOTE symbol=\"ESH7\" mode=\"R\" basecode=\"A\" exchange=\" \"></QUOTE>")).Exchange);

        // This message frames a header and a body with \x01, \x02 and \x03. Its trade value 583250
        // is scaled under basecode A to 5832.5.
        var trade = Assert.IsType<Message27>(Parse("\x01" + "2ESH7,7\x02" + "AM10583250,3,9G\x03"));
        Assert.Equal(("ESH7", 5832.5f, 3u, 9, 'G', 'M'), (trade.Symbol, trade.Trade, trade.TradeSize, trade.Day, trade.Session, trade.Exchange));

        // The same framing with an S after the symbol in the header parses as an end-of-day bar,
        // and the test expects day 11.
        var eod = Assert.IsType<MessageEODOHLCV>(Parse("\x01" + "3ESH7,S\x02" + "AM580000,584000,579000,583250,1500,AG\x03"));
        Assert.Equal((5800f, 5840f, 5790f, 5832.5f, 1500u, 11), (eod.Open, eod.High, eod.Low, eod.Close, eod.Volume, eod.Day));

        // The volume message is one comma-separated line after "%C". The date field 20261211
        // becomes a DateTime, and the trailing price/volume pairs fill the parallel Prices and
        // Volumes arrays in order.
        var volume = Assert.IsType<MessageVolume>(Parse("%CESH7,583250,3,10,1,20261211,2,583250,10,583225,5,A"));
        Assert.Equal(("ESH7", 5832.5f, 3u, 10u, (ushort)1, new DateTime(2026, 12, 11), 2u), (volume.Symbol, volume.Last, volume.LastSize, volume.LastVolume, volume.Increment, volume.Date, volume.Count));
        Assert.Equal(new[] { 5832.5f, 5832.25f }, volume.Prices);
        Assert.Equal(new[] { 10u, 5u }, volume.Volumes);

        // The time attribute 20261211093100 is read as year, month, day, hour, minute and second,
        // giving 09:31:00 in Timestamp.
        var bar = Assert.IsType<MessageOHLC>(Parse("%<OHLC symbol=\"ESH7\" basecode=\"A\" day=\"11\" interval=\"60\" open=\"583000\" high=\"583500\" low=\"582750\" close=\"583250\" volume=\"40\" time=\"20261211093100\"/>"));
        Assert.Equal(("ESH7", 60u, 5830f, 5835f, 5827.5f, 5832.5f, 40u, new DateTime(2026, 12, 11, 9, 31, 0)), (bar.Symbol, bar.Interval, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, bar.Timestamp));

        // A framed message with B after the symbol in its header parses to null rather than to a
        // typed message.
        Assert.Null(Parse("\x01" + "3ESH7,B\x02" + "AM11,581225J9,581200,12,0G\x03"));
    }

    [Fact]
    public void NumbersEndingTheBufferAndRenamedSymbolsParse()
    {
        // Each stream holds only the number, so extraction has to stop cleanly at the end of the
        // buffer with no delimiter.
        Stream Digits(string text) => new Stream(Encoding.ASCII.GetBytes(text));
        Assert.True(Digits("42").ExtractFromString(out byte b) && b == 42);
        Assert.True(Digits("4200").ExtractFromString(out ushort u) && u == 4200);
        Assert.True(Digits("420000").ExtractFromString(out uint ui) && ui == 420000);
        Stream signed = Digits("-42");
        // RemSize of 0 shows that the sign and every digit were consumed.
        Assert.True(signed.ExtractFromString(out int i) && i == -42 && signed.RemSize == 0);
        // Out-of-range text returns false for the target type: 65536 exceeds byte, and 4294967296
        // exceeds even uint and int.
        Assert.False(Digits("65536").ExtractFromString(out b));
        Assert.False(Digits("4294967296").ExtractFromString(out u));
        Assert.False(Digits("4294967296").ExtractFromString(out ui));
        Assert.False(Digits("4294967296").ExtractFromString(out i));

        // Clearing Name after construction must reset Type to Empty.
        var symbol = new Symbol("IBM");
        symbol.Name = "";
        Assert.Equal(Symbol.TypeConstants.Empty, symbol.Type);
    }

    [Fact]
    public void FormatValueFollowsTheUnitCode()
    {
        // Code 'A' gives two decimals. Under code '4', Default writes 112.5 as "112-16", Decimal
        // shows five places, and Integer yields 113.
        Assert.Equal("5832.50", Quote.FormatValue(5832.5f, NumericFormat.Default, 'A'));
        Assert.Equal("112-16", Quote.FormatValue(112.5f, NumericFormat.Default, '4'));
        Assert.Equal("112.50000", Quote.FormatValue(112.5f, NumericFormat.Decimal, '4'));
        Assert.Equal("113", Quote.FormatValue(112.5f, NumericFormat.Integer, '4'));
    }
}
