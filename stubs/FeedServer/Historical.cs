// Stand-in for the velroria historical server (the real one cannot be had here): loopback only.
// Answers every request from the history file; routes on the first *.ashx segment of the path.
//
// History file (CSV, one row a line, '#' starts a comment, blank lines skipped):
//   tick,SYMBOL,yyyy-MM-dd HH:mm:ss,price,size[,session]
//   minute,SYMBOL,yyyy-MM-dd HH:mm,open,high,low,close,volume          (one-minute bars)
//   daily,SYMBOL,yyyy-MM-dd,open,high,low,close,volume,openinterest
//   event,SYMBOL,yyyy-MM-dd,type,value                                 (type: split, dividend or earnings)
using System.Globalization;

namespace Stubs
{
    public sealed partial class FeedServer
    {
        sealed class Row
        {
            public string Kind, Symbol, Session = "G", Type, Value;
            public DateTime Time;
            public decimal[] Numbers;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        List<Row> _history = new List<Row>();

        public void LoadHistory(string path)
        {
            _history = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l =>
            {
                string[] f = l.Split(',').Select(x => x.Trim()).ToArray();
                var row = new Row { Kind = f[0].ToLower(), Symbol = f[1].ToUpper(), Time = DateTime.Parse(f[2], Inv) };
                if (row.Kind == "event") { row.Type = f[3].ToLower(); row.Value = f[4]; }
                else row.Numbers = f.Skip(3).Where(x => decimal.TryParse(x, NumberStyles.Number, Inv, out _)).Select(x => decimal.Parse(x, Inv)).ToArray();
                if (row.Kind == "tick" && f.Length > 5) row.Session = f[5];
                return row;
            }).ToList();
        }

        string Historical(string path, Dictionary<string, string> query, bool login)
        {
            if (!login) return "Error: invalid username or password\n";
            string handler = path.Split('/').First(p => p.EndsWith(".ashx"));
            string asked = query.GetValueOrDefault("symbol") ?? query.GetValueOrDefault("symbols") ?? "";
            bool wildcard = asked.Contains('*');
            var symbols = new List<string>();
            foreach (string s in asked.ToUpper().Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (s.Contains('*'))
                    symbols.AddRange(_history.Select(r => r.Symbol).Where(x => x.Length == s.IndexOf('*') + 2 && x.StartsWith(s.Substring(0, s.IndexOf('*')))).Distinct());
                else if (_history.Any(r => r.Symbol == s)) symbols.Add(s);
                else return "Error: unknown symbol " + s + "\n";
            }
            DateTime start = Time(query, "start", DateTime.MinValue), end = Time(query, "end", DateTime.MaxValue);
            int max = int.Parse(query.GetValueOrDefault("maxrecords", "0"), Inv);
            int interval = Math.Max(1, int.Parse(query.GetValueOrDefault("interval", "1"), Inv));
            Func<string, IEnumerable<Row>> rows = kind => _history.Where(r => r.Kind == kind && symbols.Contains(r.Symbol));
            Func<Row, bool> inRange = r => r.Time >= start && r.Time <= end;
            List<(string Symbol, DateTime Time, string Csv, string Xml)> records;

            switch (handler.ToLower())
            {
                case "queryticks.ashx":
                    records = rows("tick").Where(inRange).Select(r => Record(r.Symbol, r.Time, wildcard, "tick",
                        ("timestamp", Stamp(r.Time)), ("day", r.Time.Day.ToString(Inv)), ("session", r.Session), ("price", Num(r.Numbers[0])), ("size", Num(r.Numbers[1])))).ToList();
                    break;
                case "queryminutes.ashx":
                case "queryformtminutes.ashx":
                    records = Bars(rows("minute"), interval).Where(inRange).Select(r => Minute(r, wildcard)).ToList();
                    break;
                case "querylatestminutes.ashx":
                    records = Bars(rows("minute"), interval).GroupBy(r => r.Symbol).SelectMany(g => g.TakeLast(Math.Max(1, max))).Select(r => Minute(r, true)).ToList();
                    max = 0;
                    break;
                case "querynearbyminutes.ashx":
                    // the nearest bar at or after the requested time (the library keeps only bars from the start on)
                    records = Bars(rows("minute"), interval).GroupBy(r => r.Symbol)
                        .Select(g => g.FirstOrDefault(r => r.Time >= start) ?? g.Last()).Select(r => Minute(r, true)).ToList();
                    break;
                case "queryeod.ashx":
                case "querylatesteod.ashx":
                    string data = query.GetValueOrDefault("data", "daily");
                    Func<DateTime, DateTime> period = data.StartsWith("weekly") ? d => d.AddDays(-(((int)d.DayOfWeek + 6) % 7))
                        : data.StartsWith("monthly") ? d => new DateTime(d.Year, d.Month, 1) : d => d;
                    var days = rows("daily").OrderBy(r => r.Symbol).ThenBy(r => r.Time).GroupBy(r => (r.Symbol, period(r.Time))).Select(g => new Row
                    {
                        Symbol = g.Key.Symbol, Time = g.First().Time, Numbers = new[] { g.First().Numbers[0], g.Max(r => r.Numbers[1]), g.Min(r => r.Numbers[2]),
                            g.Last().Numbers[3], g.Sum(r => r.Numbers[4]), g.Last().Numbers.ElementAtOrDefault(5) }
                    });
                    if (handler.ToLower() == "querylatesteod.ashx") { days = days.GroupBy(r => r.Symbol).SelectMany(g => g.TakeLast(Math.Max(1, max))).ToList(); max = 0; }
                    else days = days.Where(inRange);
                    records = days.Select(r => Record(r.Symbol, r.Time, true, "minute", ("timestamp", r.Time.ToString("yyyy-MM-dd", Inv)),
                        ("open", Num(r.Numbers[0])), ("high", Num(r.Numbers[1])), ("low", Num(r.Numbers[2])), ("close", Num(r.Numbers[3])),
                        ("volume", Num(r.Numbers[4])), ("openinterest", Num(r.Numbers[5])))).ToList();
                    break;
                case "queryminutedaterange.ashx":
                case "queryeoddaterange.ashx":
                    records = rows(handler.ToLower().StartsWith("queryminute") ? "minute" : "daily").GroupBy(r => r.Symbol).Select(g => Record(g.Key, g.Min(r => r.Time), true, "daterange",
                        ("start", g.Min(r => r.Time).ToString("yyyy-MM-dd", Inv)), ("end", g.Max(r => r.Time).ToString("yyyy-MM-dd", Inv)))).ToList();
                    break;
                case "queryevents.ashx":
                    var types = new[] { "splits", "dividends", "earnings" }.Where(t => query.GetValueOrDefault(t) == "true").Select(t => t == "splits" ? "split" : t == "dividends" ? "dividend" : t).ToList();
                    records = rows("event").Where(r => types.Contains(r.Type) && inRange(r)).Select(r => Record(r.Symbol, r.Time, true, "event",
                        ("date", r.Time.ToString("yyyy-MM-dd", Inv)), ("type", r.Type), ("value", r.Value))).ToList();
                    break;
                default:
                    return "Error: unknown request " + handler + "\n";
            }

            string order = query.GetValueOrDefault("order", "ascending");
            if (order != "none") records = records.OrderBy(r => r.Symbol, StringComparer.Ordinal).ThenBy(r => r.Time).ToList();
            if (order == "descending") records.Reverse();
            if (max > 0) records = records.Take(max).ToList();
            return query.GetValueOrDefault("format") == "xml"
                ? "<data>" + string.Concat(records.Select(r => r.Xml)) + "</data>\n"
                : string.Concat(records.Select(r => r.Csv + "\n"));
        }

        static DateTime Time(Dictionary<string, string> query, string name, DateTime otherwise) =>
            query.TryGetValue(name, out string value) ? DateTime.ParseExact(value, "yyyyMMddHHmmss", Inv) : otherwise;

        static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

        static string Num(decimal value) => value.ToString(Inv);

        /// <summary>One-minute bars grouped into bars of the interval (minutes from midnight).</summary>
        static IEnumerable<Row> Bars(IEnumerable<Row> minutes, int interval) =>
            minutes.OrderBy(r => r.Symbol).ThenBy(r => r.Time).GroupBy(r => (r.Symbol, r.Time.Date.AddMinutes((int)r.Time.TimeOfDay.TotalMinutes / interval * interval)))
                .Select(g => new Row { Symbol = g.Key.Symbol, Time = g.Key.Item2, Numbers = new[] { g.First().Numbers[0], g.Max(r => r.Numbers[1]), g.Min(r => r.Numbers[2]), g.Last().Numbers[3], g.Sum(r => r.Numbers[4]) } });

        static (string, DateTime, string, string) Minute(Row r, bool withSymbol) => Record(r.Symbol, r.Time, withSymbol, "minute", ("timestamp", Stamp(r.Time)), ("day", r.Time.Day.ToString(Inv)),
            ("open", Num(r.Numbers[0])), ("high", Num(r.Numbers[1])), ("low", Num(r.Numbers[2])), ("close", Num(r.Numbers[3])), ("volume", Num(r.Numbers[4])));

        /// <summary>A record as a CSV line (symbol first when asked) and as an XML element.</summary>
        static (string, DateTime, string, string) Record(string symbol, DateTime time, bool withSymbol, string element, params (string Name, string Value)[] fields) =>
            (symbol, time, (withSymbol ? symbol + "," : "") + string.Join(",", fields.Select(f => f.Value)),
             "<" + element + (withSymbol ? " symbol=\"" + symbol + "\"" : "") + string.Concat(fields.Select(f => " " + f.Name + "=\"" + f.Value + "\"")) + "/>");
    }
}
