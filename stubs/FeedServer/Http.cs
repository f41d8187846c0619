// Stand-in for the velroria HTTP servers (the real ones cannot be had here): loopback only.
// Serves the HTTP feed modes (/stream/apstream.jsx, /stream/apquote.jsx), the user-settings lookup
// (/getusersettings.php, also asked in absolute form through an http_proxy setting) and the historical requests.
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public sealed partial class FeedServer
    {
        int _httpPort;

        /// <summary>Starts the HTTP server on the port (0: a free one) and returns the port.</summary>
        public int ListenHttp(int port) => _httpPort = Accept(port, ServeHttp);

        void ServeHttp(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    if (request.Length < 2) return;
                    string target = request[1];
                    if (target.StartsWith("http://")) target = target.Substring(target.IndexOf('/', 7) is int i && i > 0 ? i : target.Length);
                    string path = target.Split('?')[0];
                    var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string pair in (target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "").Split('&', StringSplitOptions.RemoveEmptyEntries))
                        query[Uri.UnescapeDataString(pair.Split('=')[0])] = Uri.UnescapeDataString(pair.Contains('=') ? pair.Substring(pair.IndexOf('=') + 1) : "");
                    bool login = CheckLogin(query.GetValueOrDefault("username"), query.GetValueOrDefault("password"));
                    Action<string> write = text => { byte[] b = Encoding.ASCII.GetBytes(text); stream.Write(b, 0, b.Length); };

                    if (path.EndsWith("/getusersettings.php"))
                    {
                        write(Ok("text/xml") + UserSettings(login));
                    }
                    else if (path == "/stream/apstream.jsx" && login)
                    {
                        write(Ok("text/plain"));
                        var session = new FeedSession { Send = m => write(m + "\n"), Close = client.Close };
                        Add(session);
                        Listen(session, query.GetValueOrDefault("symbols", ""));
                        while (session.Active && client.Connected && !_stop.IsCancellationRequested) Thread.Sleep(100);
                        Remove(session);
                    }
                    else if (path == "/stream/apquote.jsx" && login)
                    {
                        var session = new FeedSession();
                        var body = new StringBuilder();
                        session.Send = m => body.Append(m).Append('\n');
                        Listen(session, query.GetValueOrDefault("symbols", ""));
                        write(Ok("text/plain") + body);
                    }
                    else if (path.Contains(".ashx"))
                    {
                        write(Ok("text/plain") + Historical(path, query, login));
                    }
                    else
                    {
                        write("HTTP/1.1 " + (login ? "404 Not Found" : "403 Forbidden") + "\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                    }
                }
                catch (Exception) { }
            }
        }

        static string Ok(string type) => "HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nConnection: close\r\n\r\n";

        /// <summary>User settings naming this stand-in as stream, recovery and historical server.</summary>
        string UserSettings(bool login) => login
            ? "<usersettings><login status=\"ok\" credentials=\"ok\"><service id=\"realtime\" maxsymbols=\"" + _data.Symbols.Count + "\"/>" +
              "<exchanges ids=\"" + string.Join(",", _data.Symbols.Values.Select(s => s.Exchange).Distinct()) + "\"/></login>" +
              "<servers><server type=\"stream\" primary=\"127.0.0.1\" secondary=\"127.0.0.1\" recovery=\"127.0.0.1\"/>" +
              "<server type=\"historical\" primary=\"127.0.0.1\" secondary=\"\"/>" +
              "<server type=\"historicalv2\" primary=\"127.0.0.1:" + _httpPort + "\" secondary=\"\"/></servers></usersettings>"
            : "<usersettings><login status=\"fail\" credentials=\"invalid\"/></usersettings>";
    }
}
