// Stand-in for the velroria feed server (the real one cannot be had here): market state and feed messages.
//
// Data file (CSV, one event a line, '#' starts a comment, blank lines skipped):
//   time,symbol,kind,price,size[,exchange]
//   time      yyyy-MM-dd HH:mm:ss
//   kind      prev    previous session of the symbol: price = its last, size = its volume, exchange name (default CME)
//             trade   a trade of size at price
//             bid/ask best bid/ask (book level 0) of size at price; bid1..bid9/ask1..ask9 deeper book levels
// Prices are decimals; a symbol's unit code is the largest number of decimals its prices use.
// The trading day is the date of the first event that is not 'prev'.
using System.Globalization;
using System.Text;

namespace Stubs
{
    public enum Kind { Quote, Book, Volume, Ohlc }

    public sealed class FeedEvent
    {
        public DateTime Time; public string Symbol; public string Type; public decimal Price; public uint Size;
    }

    public sealed class SymbolState
    {
        public string Symbol, Exchange = "CME";
        public int Decimals;
        public DateTime PrevDate; public decimal PrevLast; public uint PrevVolume;
        public decimal Open, High, Low, Last; public uint LastSize, Volume;
        public decimal[] BidPrices = new decimal[10], AskPrices = new decimal[10];
        public uint[] BidSizes = new uint[10], AskSizes = new uint[10];
        public SortedDictionary<decimal, uint> VolumeAtPrice = new SortedDictionary<decimal, uint>();
        public DateTime Time, BarStart; public bool HasBar;
        public decimal BarOpen, BarHigh, BarLow, BarClose; public uint BarVolume;
        public char Basecode => "89ABCDE"[Decimals];
    }

    /// <summary>Market state computed from the data file, and the feed messages that carry it.</summary>
    public sealed class MarketData
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public readonly Dictionary<string, SymbolState> Symbols = new Dictionary<string, SymbolState>();
        public readonly List<FeedEvent> Events = new List<FeedEvent>();
        public DateTime TradingDate;

        public MarketData(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split(',');
                var e = new FeedEvent { Time = DateTime.ParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm:ss", Inv), Symbol = f[1].Trim().ToUpper(),
                    Type = f[2].Trim().ToLower(), Price = decimal.Parse(f[3], Inv), Size = uint.Parse(f[4], Inv) };
                if (!Symbols.TryGetValue(e.Symbol, out SymbolState s))
                    Symbols[e.Symbol] = s = new SymbolState { Symbol = e.Symbol, PrevDate = e.Time.Date.AddDays(-1) };
                s.Decimals = Math.Max(s.Decimals, Math.Min(6, (decimal.GetBits(e.Price)[3] >> 16) & 0xFF));
                if (e.Type == "prev")
                {
                    s.PrevDate = e.Time.Date; s.PrevLast = e.Price; s.PrevVolume = e.Size;
                    if (f.Length > 5 && f[5].Trim().Length > 0) s.Exchange = f[5].Trim().ToUpper();
                }
                else
                {
                    if (TradingDate == default) TradingDate = e.Time.Date;
                    Events.Add(e);
                }
            }
            foreach (SymbolState s in Symbols.Values) s.Time = TradingDate;
        }

        /// <summary>The n nearest futures contracts of a root in the data (ROOT*N).</summary>
        public List<string> Nearest(string root, int n)
        {
            return Symbols.Keys.Where(k => k.Length == root.Length + 2 && k.StartsWith(root) && "FGHJKMNQUVXZ".IndexOf(k[root.Length]) >= 0 && char.IsDigit(k[root.Length + 1]))
                .OrderBy(k => ContractYear(k[k.Length - 1] - '0') * 12 + "FGHJKMNQUVXZ".IndexOf(k[root.Length])).Take(n).ToList();
        }

        int ContractYear(int digit)
        {
            int year = TradingDate.Year - TradingDate.Year % 10 + digit;
            return year < TradingDate.Year ? year + 10 : year;
        }

        /// <summary>Applies one event to the state and returns the messages it causes.</summary>
        public List<(string Symbol, Kind Kind, string Message)> Apply(FeedEvent e)
        {
            var result = new List<(string, Kind, string)>();
            SymbolState s = Symbols[e.Symbol];
            s.Time = e.Time;
            if (e.Type == "trade")
            {
                if (s.HasBar && e.Time >= s.BarStart.AddMinutes(1)) { result.Add((s.Symbol, Kind.Ohlc, Bar(s))); s.HasBar = false; }
                if (!s.HasBar) { s.HasBar = true; s.BarStart = e.Time.AddSeconds(-e.Time.Second); s.BarOpen = s.BarHigh = s.BarLow = e.Price; s.BarVolume = 0; }
                s.BarHigh = Math.Max(s.BarHigh, e.Price); s.BarLow = Math.Min(s.BarLow, e.Price); s.BarClose = e.Price; s.BarVolume += e.Size;
                bool first = s.Volume == 0;
                if (first) { s.Open = s.High = s.Low = e.Price; result.Add((s.Symbol, Kind.Quote, Field(s, e.Price, 'A'))); }
                result.Add((s.Symbol, Kind.Quote, Record(s, '2', '7', "00" + Price(s, e.Price) + "," + e.Size + ",")));
                if (e.Price > s.High || first) { s.High = e.Price; result.Add((s.Symbol, Kind.Quote, Field(s, e.Price, '5'))); }
                if (e.Price < s.Low || first) { s.Low = e.Price; result.Add((s.Symbol, Kind.Quote, Field(s, e.Price, '6'))); }
                s.Last = e.Price; s.LastSize = e.Size; s.Volume += e.Size;
                s.VolumeAtPrice[e.Price] = (s.VolumeAtPrice.TryGetValue(e.Price, out uint v) ? v : 0) + e.Size;
            }
            else
            {
                bool bid = e.Type.StartsWith("bid");
                int level = e.Type.Length > 3 ? e.Type[3] - '0' : 0;
                (bid ? s.BidPrices : s.AskPrices)[level] = e.Price;
                (bid ? s.BidSizes : s.AskSizes)[level] = e.Size;
                if (level == 0)
                    result.Add((s.Symbol, Kind.Quote, Record(s, '2', '8', "00" + Price(s, s.BidPrices[0]) + "," + s.BidSizes[0] + "," + Price(s, s.AskPrices[0]) + "," + s.AskSizes[0] + ",")));
                result.Add((s.Symbol, Kind.Book, Book(s)));
            }
            return result;
        }

        /// <summary>Messages at the end of the data: the last OHLC bar and the end of day record of each symbol.</summary>
        public List<(string Symbol, Kind Kind, string Message)> End()
        {
            var result = new List<(string, Kind, string)>();
            foreach (SymbolState s in Symbols.Values)
            {
                if (s.HasBar) result.Add((s.Symbol, Kind.Ohlc, Bar(s)));
                result.Add((s.Symbol, Kind.Quote, Record(s, '3', 'S', Price(s, s.Open) + "," + Price(s, s.High) + "," + Price(s, s.Low) + "," + Price(s, s.Last) + "," + s.Volume + ",")));
            }
            return result;
        }

        public static string Timestamp(DateTime t) => "\x01#" + t.ToString("yyyyMMddHHmmss", Inv) + "\x03";

        static string Price(SymbolState s, decimal price) => price == 0 ? "" : decimal.Truncate(price * (decimal)Math.Pow(10, s.Decimals)).ToString(Inv);

        static char DayCode(int day) => day < 10 ? (char)('0' + day) : day == 10 ? '0' : (char)('A' + day - 11);

        string Record(SymbolState s, char record, char subrecord, string body) =>
            "\x01" + record + s.Symbol + "," + subrecord + "\x02" + s.Basecode + velroria.Quote.ExchangeToDDFCode(s.Exchange) + body + DayCode(TradingDate.Day) + "G\x03";

        string Field(SymbolState s, decimal value, char element) => Record(s, '2', '0', "00" + Price(s, value) + "," + element + "0");

        /// <summary>Snapshot as a 2-1 record, for transports that carry only SOH..ETX packets.</summary>
        public string Summary(SymbolState s) => Record(s, '2', '1', "00," + string.Join("", new[] {
            Price(s, s.Open), Price(s, s.High), Price(s, s.Low), Price(s, s.Last), Price(s, s.BidPrices[0]), Price(s, s.AskPrices[0]), "",
            Price(s, s.PrevLast), "", "", "", s.PrevVolume.ToString(Inv), "", s.Volume.ToString(Inv) }.Select(x => x + ",")));

        public string Book(SymbolState s)
        {
            int bids = Array.FindLastIndex(s.BidSizes, x => x > 0) + 1, asks = Array.FindLastIndex(s.AskSizes, x => x > 0) + 1;
            var body = new StringBuilder().Append(bids == 10 ? 'A' : (char)('0' + bids)).Append(asks == 10 ? 'A' : (char)('0' + asks));
            if (bids + asks > 0) body.Append(',');
            for (int i = 0; i < asks; i++) body.Append(Price(s, s.AskPrices[i]) is var p && p.Length > 0 ? p : "0").Append((char)('J' - i)).Append(s.AskSizes[i]).Append(',');
            for (int i = 0; i < bids; i++) body.Append(Price(s, s.BidPrices[i]) is var p && p.Length > 0 ? p : "0").Append((char)('K' + i)).Append(s.BidSizes[i]).Append(',');
            return Record(s, '3', 'B', body.ToString());
        }

        public string Refresh(SymbolState s)
        {
            string stamp = s.Time.ToString("yyyyMMddHHmmss", Inv);
            return $"%<QUOTE symbol=\"{s.Symbol}\" mode=\"R\" basecode=\"{s.Basecode}\" exchange=\"{s.Exchange}\" bid=\"{Price(s, s.BidPrices[0])}\" bidsize=\"{s.BidSizes[0]}\" ask=\"{Price(s, s.AskPrices[0])}\" asksize=\"{s.AskSizes[0]}\">" +
                $"<SESSION id=\"combined\" day=\"{TradingDate.Day}\" session=\"G\" timestamp=\"{stamp}\" open=\"{Price(s, s.Open)}\" high=\"{Price(s, s.High)}\" low=\"{Price(s, s.Low)}\" last=\"{Price(s, s.Last)}\" previous=\"{Price(s, s.PrevLast)}\" tradesize=\"{s.LastSize}\" volume=\"{s.Volume}\"/>" +
                $"<SESSION id=\"previous\" day=\"{s.PrevDate.Day}\" session=\"G\" timestamp=\"{s.PrevDate:yyyyMMdd}000000\" last=\"{Price(s, s.PrevLast)}\" volume=\"{s.PrevVolume}\"/></QUOTE>";
        }

        /// <summary>Cumulative volume: %C in version 2, %&lt;CV in version 3.</summary>
        public string VolumeMessage(SymbolState s, int version)
        {
            uint lastVolume = s.VolumeAtPrice.TryGetValue(s.Last, out uint v) ? v : 0;
            string date = TradingDate.ToString("yyyyMMdd", Inv);
            if (version >= 3)
                return $"%<CV symbol=\"{s.Symbol}\" basecode=\"{s.Basecode}\" last=\"{Price(s, s.Last)}\" lastsize=\"{s.LastSize}\" lastvolume=\"{lastVolume}\" increment=\"1\" date=\"{date}\" " +
                    $"prices=\"{string.Join(",", s.VolumeAtPrice.Keys.Select(k => Price(s, k)))}\" volumes=\"{string.Join(",", s.VolumeAtPrice.Values)}\"/>";
            return "%C" + s.Symbol + "," + Price(s, s.Last) + "," + s.LastSize + "," + lastVolume + ",1," + date + "," + s.VolumeAtPrice.Count + ","
                + string.Concat(s.VolumeAtPrice.Select(p => Price(s, p.Key) + "," + p.Value + ",")) + s.Basecode;
        }

        string Bar(SymbolState s) =>
            $"%<OHLC symbol=\"{s.Symbol}\" basecode=\"{s.Basecode}\" day=\"{TradingDate.Day}\" interval=\"60\" open=\"{Price(s, s.BarOpen)}\" high=\"{Price(s, s.BarHigh)}\" low=\"{Price(s, s.BarLow)}\" " +
            $"close=\"{Price(s, s.BarClose)}\" volume=\"{s.BarVolume}\" time=\"{s.BarStart.AddMinutes(1):yyyyMMddHHmmss}\"/>";
    }
}
