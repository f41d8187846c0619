// Plays Excel's part for the BrisaNix RTD server, and no more.
// Usage: USER PASSWORD SERVER MODE PORT SECONDS SYMBOL FIELD [SYMBOL FIELD ...]
using BrisaNix.RTD;

// Five settings, SECONDS and at least one SYMBOL FIELD pair make eight arguments.
if (args.Length < 8)
{
    Console.WriteLine("usage: USER PASSWORD SERVER MODE PORT SECONDS SYMBOL FIELD [SYMBOL FIELD ...]");
    return 1;
}
var server = new RTDServer();
var topics = new Dictionary<int, string>();
var host = new Host();
// Excel makes its calls to the server one at a time: the lock on topics keeps them so.
host.Update = () =>
{
    lock (topics)
    {
        int count = 0;
        // RefreshData sets count to the number of columns; row 0 holds a topic id and row 1 its
        // value.
        object[,] data = server.RefreshData(ref count);
        for (int i = 0; i < count; i++)
            Console.WriteLine("topic {0} {1} = {2}", data[0, i], topics[(int)data[0, i]], data[1, i]);
    }
};
server.ServerStart(host);
server.Port = int.Parse(args[4]);

bool newValues = false;
object[] command = { "[RtdServerCmd]", $"cmd=start;username={args[0]};password={args[1]};server={args[2]};mode={args[3]}" };
Console.WriteLine(server.ConnectData(0, ref command, ref newValues));
// Ids start at 1 because topic 0 carries the server commands. A trailing SYMBOL without FIELD is
// skipped: ten arguments give ids 1 and 2.
for (int i = 6, id = 1; i + 1 < args.Length; i += 2, id++)
{
    object[] topic = { args[i], args[i + 1] };
    lock (topics)
    {
        topics[id] = args[i] + " " + args[i + 1];
        Console.WriteLine("topic {0} {1} connected: '{2}'", id, topics[id], server.ConnectData(id, ref topic, ref newValues));
    }
}

Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[5])));
command = new object[] { "[RtdServerCmd]", "cmd=stop" };
lock (topics)
{
    Console.WriteLine(server.ConnectData(0, ref command, ref newValues));
    foreach (int id in topics.Keys) server.DisconnectData(id);
    server.ServerTerminate();
}
return 0;

/// <summary>Excel's side of the RTD callback: asks for the new values when told of an update.</summary>
class Host : IRTDUpdateEvent
{
    public Action Update;
    public int HeartbeatInterval { get; set; }
    /// <summary>
    /// Update is invoked with no null check, so it is assigned before ServerStart gets this host.
    /// </summary>
    public void UpdateNotify() => Update();
    public void Disconnect() { }
}
