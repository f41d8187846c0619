// Stand-in for the velroria historical server (the real one cannot be had here): loopback only.
namespace Stubs
{
    public sealed partial class FeedServer
    {
        string Historical(string path, Dictionary<string, string> query, bool login) => "Error: unknown request\n";
    }
}
