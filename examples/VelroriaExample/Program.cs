// Example of the velroria library: streams quotes from a feed server and prints what arrives.
// Usage: stream SERVER PORT USER PASSWORD MODE SECONDS SYMBOLS   (SERVER "" asks the user-settings service)
//        history SERVER USER PASSWORD SYMBOL START END           (minute bars, START/END as yyyy-MM-ddTHH:mm)
using velroria;
using velroria.Historical.Client;

// History mode needs exactly seven arguments, so a history call with any other count falls through
// to the stream check below and prints the usage line.
if (args.Length == 7 && args[0] == "history")
{
    // The start and end values go through DateTime.Parse, so the yyyy-MM-ddTHH:mm form from the
    // usage line is accepted.
    var request = new MinuteRequest { Server = args[1], Username = args[2], Password = args[3], Symbol = args[4], Start = DateTime.Parse(args[5]), End = DateTime.Parse(args[6]) };
    foreach (IMinute bar in request.GetResponse())
        Console.WriteLine("{0:yyyy-MM-dd HH:mm} open {1} high {2} low {3} close {4} volume {5}", bar.Timestamp, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
    return 0;
}
// Stream mode needs at least eight arguments, and any beyond the eighth are ignored; all symbols
// arrive together as the single string args[7].
if (args.Length < 8 || args[0] != "stream")
{
    Console.WriteLine("usage: stream SERVER PORT USER PASSWORD MODE SECONDS SYMBOLS | history SERVER USER PASSWORD SYMBOL START END");
    return 1;
}
Connection.Username = args[3];
Connection.Password = args[4];
Connection.Server = args[1];
Connection.Port = ushort.Parse(args[2]);
// The mode name is matched case-insensitively, and an unknown name makes Enum.Parse throw.
Connection.Mode = Enum.Parse<ConnectionMode>(args[5], true);
Connection.StatusChange += (s, e) => Console.WriteLine("status: {0}", e.NewStatus);

var client = new Client();
client.Error += (s, e) => Console.WriteLine("error: {0} ({1})", e.Error, e.Description);
client.NewTimestamp += (s, e) => Console.WriteLine("time {0:yyyy-MM-dd HH:mm:ss}", e.Timestamp);
client.NewQuote += (s, e) =>
{
    Session combined = e.Quote.Sessions["combined"];
    Console.WriteLine("{0,-6} last {1,9} bid {2,9} ask {3,9} volume {4}", e.Quote.Symbol, combined.Last, e.Quote.Bid, e.Quote.Ask, combined.Volume);
    CumulativeVolume volume = client.GetCumulativeVolume(e.Quote.Symbol);
    // A null result means the client returned no volume data for this symbol, so the extra line is
    // skipped.
    if (volume != null)
        Console.WriteLine("{0,-6} volume at price {1}", e.Quote.Symbol, string.Join(" ", volume.Values.Select(p => p.Value + "@" + p.Key)));
};
client.NewBookQuote += (s, e) =>
    Console.WriteLine("{0,-6} book bids {1} asks {2}", e.BookQuote.Symbol,
        string.Join(" ", (e.BookQuote.BidPrices ?? new float[0]).Zip(e.BookQuote.BidSizes ?? new uint[0], (p, q) => q + "@" + p)),
        string.Join(" ", (e.BookQuote.AskPrices ?? new float[0]).Zip(e.BookQuote.AskSizes ?? new uint[0], (p, q) => q + "@" + p)));
client.Symbols = args[7];

// SECONDS may be fractional, such as 2.5, while the handlers print.
Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[6])));
Connection.Close();
return 0;
