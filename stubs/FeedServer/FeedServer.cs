// Stand-in for the velroria feed server (the real one cannot be had here): loopback only.
// Replays the data file's events (once, from the first subscription or push on) to its sessions:
// TCP clients (login, stream listen), UDP clients, HTTP streams and pushes to a listening library.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public sealed class Subscription
    {
        public bool Quotes, Book, Volume, Ohlc;
    }

    /// <summary>One receiver of feed messages and the symbols it asked for.</summary>
    public sealed class FeedSession
    {
        public int Version = 2;
        public bool Packets;            // SOH..ETX packets only (listener pushes): no '%' messages, 2-1 snapshots
        public bool Active = true;
        public string User;
        public Dictionary<string, Subscription> Subs = new Dictionary<string, Subscription>();
        public Action<string> Send;
        public Action Close = () => { };

        public void Deliver(string message)
        {
            if (!Active || (Packets && message[0] == '%')) return;
            try { lock (this) Send(message); }
            catch (Exception) { Active = false; }
        }
    }

    public sealed partial class FeedServer : IDisposable
    {
        readonly MarketData _data;
        readonly string _user, _password;
        readonly int _delay;
        readonly object _lock = new object();
        readonly List<FeedSession> _sessions = new List<FeedSession>();
        readonly ManualResetEventSlim _start = new ManualResetEventSlim();
        readonly List<IDisposable> _closers = new List<IDisposable>();
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        DateTime _clock;

        public FeedServer(string dataFile, string user, string password, int delayMs)
        {
            _data = new MarketData(dataFile);
            _user = user;
            _password = password;
            _delay = delayMs;
            _clock = _data.Events.Count > 0 ? _data.Events[0].Time : DateTime.Today;
            new Thread(Replay) { IsBackground = true }.Start();
            new Thread(Ticks) { IsBackground = true }.Start();
        }

        public bool CheckLogin(string user, string password) => user == _user && password == _password;

        void Replay()
        {
            // the first subscription starts the replay, after a moment for the others that come with it
            if (WaitHandle.WaitAny(new[] { _start.WaitHandle, _stop.Token.WaitHandle }) == 1 || _stop.Token.WaitHandle.WaitOne(500)) return;
            foreach (FeedEvent e in _data.Events)
            {
                lock (_lock)
                {
                    _clock = e.Time;
                    Broadcast(_data.Apply(e));
                }
                if (_stop.Token.WaitHandle.WaitOne(_delay)) return;
            }
            lock (_lock) Broadcast(_data.End());
        }

        void Ticks()
        {
            while (!_stop.Token.WaitHandle.WaitOne(1000))
            {
                lock (_lock)
                {
                    if (_data.Events.Count == 0 || _clock >= _data.Events[^1].Time) _clock = _clock.AddSeconds(1);
                    foreach (FeedSession s in _sessions.ToArray()) s.Deliver(MarketData.Timestamp(_clock));
                }
            }
        }

        void Broadcast(List<(string Symbol, Kind Kind, string Message)> messages)
        {
            foreach (var m in messages)
                foreach (FeedSession s in _sessions.ToArray())
                    if (s.Subs.TryGetValue(m.Symbol, out Subscription sub) && Wants(sub, m.Kind)) s.Deliver(m.Message);
        }

        static bool Wants(Subscription sub, Kind kind) =>
            kind == Kind.Quote ? sub.Quotes : kind == Kind.Book ? sub.Book : kind == Kind.Volume ? sub.Volume : sub.Ohlc;

        public void Add(FeedSession session)
        {
            lock (_lock) _sessions.Add(session);
        }

        public void Remove(FeedSession session)
        {
            lock (_lock) { session.Active = false; _sessions.Remove(session); }
        }

        /// <summary>Applies a stream listen list (version 2: the whole list; version 3: changes, SYM= removes) and sends snapshots of what is new.</summary>
        public void Listen(FeedSession session, string list)
        {
            lock (_lock)
            {
                var wanted = new Dictionary<string, Subscription>();
                foreach (string item in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    string symbol = item.ToUpper(), options = null;
                    var sub = new Subscription { Quotes = true };
                    if (item.Contains('='))
                    {
                        symbol = item.Substring(0, item.IndexOf('=')).ToUpper();
                        options = item.Substring(item.IndexOf('=') + 1);
                        sub = options.Length == 0 ? null : new Subscription { Quotes = options.Contains('s') || options.Contains('S'),
                            Book = options.Contains('b') || options.Contains('B'), Volume = options.Contains('c'), Ohlc = options.Contains('O') };
                    }
                    else
                    {
                        for (; symbol.Length > 0 && (symbol[0] == '@' || symbol[0] == '!'); symbol = symbol.Substring(1))
                            if (symbol[0] == '@') sub.Volume = true; else sub.Book = true;
                    }
                    int star = symbol.IndexOf('*');
                    var symbols = star > 0 && int.TryParse(symbol.Substring(star + 1), out int n) ? _data.Nearest(symbol.Substring(0, star), n) : new List<string> { symbol };
                    foreach (string s in symbols) wanted[s] = sub;
                }
                var old = session.Subs;
                session.Subs = session.Version >= 3 ? new Dictionary<string, Subscription>(old) : new Dictionary<string, Subscription>();
                foreach (var w in wanted)
                {
                    if (w.Value == null) session.Subs.Remove(w.Key);
                    else if (_data.Symbols.ContainsKey(w.Key)) session.Subs[w.Key] = w.Value;
                }
                foreach (var s in session.Subs)
                {
                    old.TryGetValue(s.Key, out Subscription before);
                    Snapshot(session, _data.Symbols[s.Key], s.Value, before ?? new Subscription());
                }
                _start.Set();
            }
        }

        void Snapshot(FeedSession session, SymbolState s, Subscription now, Subscription before)
        {
            if (now.Quotes && !before.Quotes) session.Deliver(session.Packets ? _data.Summary(s) : _data.Refresh(s));
            if (now.Book && !before.Book) session.Deliver(_data.Book(s));
            if (now.Volume && !before.Volume) session.Deliver(_data.VolumeMessage(s, session.Version));
        }

        /// <summary>Starts the TCP feed on the port (0: a free one) and returns the port.</summary>
        public int ListenTcp(int port) => Accept(port, ServeTcp);

        /// <summary>Accepts connections on the loopback port (0: a free one), each served on a thread of its own; returns the port.</summary>
        int Accept(int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _closers.Add(listener);
            new Thread(() =>
            {
                try { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => serve(c)) { IsBackground = true }.Start(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        void ServeTcp(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            var session = new FeedSession { Send = m => { byte[] b = Encoding.ASCII.GetBytes(m + "\n"); stream.Write(b, 0, b.Length); }, Close = client.Close };
            var reader = new StreamReader(stream, Encoding.ASCII);
            try
            {
                session.Send("Velroria feed stand-in ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("login "))
                    {
                        string[] parts = line.Substring(6).Split(' ');
                        string[] credentials = parts[0].Split(':');
                        session.Version = parts.Length > 1 && parts[1].StartsWith("version=") ? int.Parse(parts[1].Substring(8)) : 2;
                        if (credentials.Length != 2 || !CheckLogin(credentials[0], credentials[1]))
                        {
                            session.Send("Login failed");
                            break;
                        }
                        session.User = credentials[0];
                        FeedSession[] others;
                        lock (_lock) others = _sessions.Where(s => s.User == session.User).ToArray();
                        foreach (FeedSession other in others) Lockout(other);
                        session.Send("Successful login version=" + session.Version);
                        Add(session);
                    }
                    else if (line.StartsWith("stream listen") && session.User != null)
                    {
                        Listen(session, line.Substring(13).Trim());
                    }
                }
            }
            catch (Exception) { }
            Remove(session);
            client.Close();
        }

        /// <summary>A second login of the same user locks the first connection out.</summary>
        void Lockout(FeedSession session)
        {
            Remove(session);
            lock (session)
            {
                Thread.Sleep(300);      // the lockout must arrive as a read of its own
                try { session.Send("CLockout"); Thread.Sleep(300); } catch (Exception) { }
                session.Close();
            }
        }

        /// <summary>Starts the UDP feed (user:pass:2:G&lt;symbols&gt;, user:pass:G ends) and returns the port.</summary>
        public int ListenUdp(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _closers.Add(udp);
            var sessions = new Dictionary<IPEndPoint, FeedSession>();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        string[] parts = Encoding.ASCII.GetString(udp.Receive(ref from)).Trim().Split(':', 4);
                        if (parts.Length < 3 || !CheckLogin(parts[0], parts[1])) continue;
                        if (!sessions.TryGetValue(from, out FeedSession session))
                        {
                            IPEndPoint to = from;
                            sessions[from] = session = new FeedSession { Send = m => { byte[] b = Encoding.ASCII.GetBytes(m + "\n"); udp.Send(b, b.Length, to); } };
                            Add(session);
                        }
                        if (parts.Length == 4 && parts[3].StartsWith("G")) Listen(session, parts[3].Substring(1));
                        else { Remove(session); sessions.Remove(from); }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        /// <summary>Pushes SOH..ETX packets of all symbols to a listening library, over TCP or UDP.</summary>
        public void Push(IPEndPoint target, bool tcp)
        {
            var session = new FeedSession { Packets = true };
            if (tcp)
            {
                var client = new TcpClient();
                for (int i = 0; !client.Connected; i++)
                {
                    try { client.Connect(target); }
                    catch (SocketException) when (i < 100) { Thread.Sleep(200); }
                }
                _closers.Add(client);
                session.Send = m => { byte[] b = Encoding.ASCII.GetBytes(m); client.GetStream().Write(b, 0, b.Length); };
            }
            else
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                _closers.Add(udp);
                session.Send = m => { byte[] b = Encoding.ASCII.GetBytes(m); udp.Send(b, b.Length, target); };
            }
            Add(session);
            Listen(session, string.Join(",", _data.Symbols.Keys.Select(k => "!" + k)));
        }

        public void Dispose()
        {
            _stop.Cancel();
            lock (_lock) foreach (FeedSession s in _sessions.ToArray()) { Remove(s); s.Close(); }
            foreach (IDisposable c in _closers) try { c.Dispose(); } catch (Exception) { }
        }
    }
}
