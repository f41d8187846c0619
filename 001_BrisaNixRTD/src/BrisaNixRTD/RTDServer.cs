using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using velroria;
using velroria.Net;

namespace BrisaNix.RTD
{
    /// <summary>
    /// BrisaNix quotes RTD server class
    /// </summary>
    [ComVisible(true)] // Set for COM
    [ComDefaultInterface(typeof(IRtdServer))] // Set for COM
    [ProgId("BrisaNix.Quotes")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("08A8ADA7-0D17-4DD9-A307-E6E80FAB5DB3")]
    public class RTDServer : IRtdServer, IBrisaNixRtdServer
    {
        #region Private fields

        /// <summary>
        /// Maps each topic id to the request for every cell Excel has connected; RefreshData
        /// returns all of them each time.
        /// </summary>
        private readonly Dictionary<int, Request> _topics = new Dictionary<int, Request>();
        private readonly Symbols _symbols = new Symbols();
        private Quotes _quotes = new Quotes();
        private Timer _timer;
        private Client _client = new Client();
        private string _username;
        private string _password;
        private string _server;
        private int _port;
        private string _connectionMode;
        private string _status;
        private bool _enableData;
        private readonly Dictionary<int, IBrisaNixRtdServerEvents> _eventClients = new Dictionary<int, IBrisaNixRtdServerEvents>();
        private int _lastClientId;
        private IRTDUpdateEvent _rtdUpdateEvent;

        #endregion // Private fields

        #region IRtdServer interface

        /// <summary>
        /// RTD server start
        /// </summary>
        /// <param name="rtdUpdateEvent">RTD update event interface</param>
        /// <returns>RTD server heartbeat interval</returns>
        public int ServerStart(IRTDUpdateEvent rtdUpdateEvent)
        {
            _rtdUpdateEvent = rtdUpdateEvent;
            // Fires immediately, then every second, on a thread-pool thread.
            _timer = new Timer(_ => this.Timer_Callback(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

            InitializeClient();

            // A positive return tells Excel the server started.
            return 1;
        }

        /// <summary>
        /// RTD connect data
        /// </summary>
        /// <param name="topicId">Topic id</param>
        /// <param name="strings">Strings</param>
        /// <param name="getNewValues">Get new values</param>
        /// <returns>RTD connect data</returns>
        public object ConnectData(int topicId, ref object[] strings, ref bool getNewValues)
        {
            // strings holds the topic arguments of the RTD formula: either symbol and field, or
            // "[RtdServerCmd]" and a command line.
            string s = (strings.Length > 0) ? strings[0].ToString() : string.Empty;
            string t = (strings.Length > 1) ? strings[1].ToString() : string.Empty;

            object result = null;

            if (s == "[RtdServerCmd]")
            {
                // Perform RTD server command request
                getNewValues = true;
                result = RunCommand(t);
            }
            else
            {
                // Perform RTD server data request
                Request request = new Request(s, t);
                Quote quote = _quotes.GetQuote(request);

                // The topic is recorded even with an invalid field, so RefreshData keeps reporting
                // null for it.
                _topics[topicId] = request;
                // Subscriptions are collected even while data is stopped; StartData rebuilds them
                // from _topics.
                _symbols.Update(request);

                result = (quote != null) ? quote.GetField(request.Field) : null;
                getNewValues = (result != null); // Only get new values if a quote is available
                // Until a quote arrives the cell gets an empty string; the real value comes
                // through RefreshData after UpdateNotify.
                if (result == null) result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// RTD refresh data
        /// </summary>
        /// <param name="topicCount">Topic count</param>
        /// <returns>RTD refresh data</returns>
        public object[,] RefreshData(ref int topicCount)
        {
            // Every topic is sent on each refresh, whether or not its value changed.
            var data = new object[2, _topics.Count];

            int i = 0;
            foreach (KeyValuePair<int, Request> pair in _topics)
            {
                data[0, i] = pair.Key;

                Request request = pair.Value;
                Quote quote = _quotes.GetQuote(request);

                // Null when the quote or the field's session is not available.
                data[1, i] = (quote != null) ? quote.GetField(request.Field) : null;

                ++i;
            }

            topicCount = _topics.Count;

            return data;
        }

        /// <summary>
        /// RTD disconnect data
        /// </summary>
        /// <param name="topicId">Topic id</param>
        public void DisconnectData(int topicId)
        {
            if (_topics.ContainsKey(topicId))
            {
                _topics.Remove(topicId);
            }
        }

        /// <summary>
        /// RTD heartbeat
        /// </summary>
        /// <returns>Heartbeat value</returns>
        public int Heartbeat()
        {
            // Nonzero tells Excel the server is still alive.
            return 1;
        }

        /// <summary>
        /// RTD server terminate
        /// </summary>
        public void ServerTerminate()
        {
            // Stopping the timer ends UpdateNotify calls and symbol pushes.
            _timer.Dispose();
            _quotes.Clear();
            // Connection is static, so the handler is removed here; otherwise it would keep this
            // server referenced and receiving status changes.
            Connection.StatusChange -= new Connection.StatusChangeEventHandler(this.Connection_StatusChange);
        }

        /// <summary>
        /// Status change event
        /// </summary>
        /// <param name="previousStatus">Previous status</param>
        /// <param name="newStatus">New status</param>
        protected void OnStatusChange(Status previousStatus, Status newStatus)
        {
            // Notify registered RTD clients of status change
            List<KeyValuePair<int, IBrisaNixRtdServerEvents>> eventClients;
            // Copy under the lock and call outside it, so a client may register or unregister from
            // inside StatusChange.
            lock (_eventClients)
            {
                eventClients = new List<KeyValuePair<int, IBrisaNixRtdServerEvents>>(_eventClients);
            }
            foreach (KeyValuePair<int, IBrisaNixRtdServerEvents> clientPair in eventClients)
            {
                // One failing client, such as a disconnected COM object, must not stop delivery to
                // the rest.
                try
                {
                    clientPair.Value.StatusChange(previousStatus.ToString(), newStatus.ToString());
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("BrisaNix RTD Server: error raising StatusChange event for client '{0}': {1}", clientPair.Key.ToString(), ex.Message);
                }
            }
        }

        #endregion // IRtdServer interface

        #region IBrisaNixRTDServer interface

        /// <summary>
        /// User name
        /// </summary>
        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
            }
        }
        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }
        /// <summary>
        /// Server
        /// </summary>
        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }
        /// <summary>
        /// Port
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        /// <summary>
        /// Connection mode
        /// </summary>
        public string ConnectionMode
        {
            get
            {
                return _connectionMode;
            }
            set
            {
                _connectionMode = value;
            }
        }

        /// <summary>
        /// Start RTD server data
        /// </summary>
        public void StartData()
        {
            // Keeps the timer from pushing symbols while settings and the symbol list are rebuilt.
            _enableData = false;

            Connection.Username = _username;
            Connection.Password = _password;
            Connection.Server = _server;
            // Port must fit in 0 to 65535 for the cast to keep its value.
            Connection.Port = (ushort)_port;

            velroria.ConnectionMode mode = velroria.ConnectionMode.Default;
            if (!string.IsNullOrEmpty(_connectionMode))
            {
                try
                {
                    // Case-insensitive enum name; an unknown name falls back to Default with a
                    // warning.
                    mode = (velroria.ConnectionMode)Enum.Parse(typeof(velroria.ConnectionMode), _connectionMode, true);
                }
                catch
                {
                    System.Diagnostics.Trace.TraceWarning("Invalid connection mode specified: using default");
                }
            }
            Connection.Mode = mode;
            System.Diagnostics.Trace.TraceInformation("BrisaNix RtdServer: starting data (server='{0}', connection mode='{1}'...", _server, mode);

            // Update symbols from data requests
            RefreshSymbols();

            // The next tick then pushes the rebuilt list, after the 500 ms delay in
            // Symbols.Updated.
            _enableData = true;
        }

        /// <summary>
        /// Stop RTD server data
        /// </summary>
        public void StopData()
        {
            System.Diagnostics.Trace.TraceInformation("BrisaNix RtdServer: stopping data...");
            _enableData = false;
            _symbols.Clear();
            // The timer pushes nothing once _enableData is false, so the empty list is sent here,
            // but only when Updated reports the clearing as a change.
            if (_symbols.Updated)
            {
                _client.Symbols = string.Empty;
            }
        }

        /// <summary>
        /// Set property (reserved/no-op)
        /// </summary>
        /// <param name="property">Property key</param>
        /// <param name="value">Property value</param>
        public void SetProperty(string property, string value)
        {
            // No-op
        }

        /// <summary>
        /// Get property (returns empty string)
        /// </summary>
        /// <param name="property">Property key</param>
        /// <returns>Property value</returns>
        public string GetProperty(string property)
        {
            return string.Empty;
        }

        /// <summary>
        /// Register RTD client
        /// </summary>
        /// <param name="events">Events interface</param>
        /// <returns>Client id</returns>
        public int RegisterClient(IBrisaNixRtdServerEvents events)
        {
            lock (_eventClients)
            {
                // Ids start at 1 and are never reused within this server instance.
                int clientId = ++_lastClientId;

                // Register client events
                if (_eventClients.ContainsKey(clientId))
                {
                    _eventClients[clientId] = events;
                }
                else
                {
                    _eventClients.Add(clientId, events);
                }

                return clientId;
            }
        }

        /// <summary>
        /// Unregister RTD client
        /// </summary>
        /// <param name="clientId">Client id</param>
        public void UnregisterClient(int clientId)
        {
            // Unregister client events
            lock (_eventClients)
            {
                // Unknown ids are ignored.
                if (_eventClients.ContainsKey(clientId))
                {
                    _eventClients.Remove(clientId);
                }
            }
        }

        #endregion // IBrisaNixRTDServer interface

        #region Command functions

        /// <summary>
        /// Run RTD server command
        /// </summary>
        /// <param name="cmd">Command line</param>
        private object RunCommand(string cmd)
        {
            object result = null;

            // Parse command containing one-or-more key/value pairs of form "key1=value1[;key2=value2]..."
            string[] pairs = cmd.Split(new char[] { ';' });
            // Format is key1=value1;key2=value2. A value containing '=', an empty segment or a
            // trailing ';' gives the format error; keys are case-sensitive.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (string pair in pairs)
            {
                string[] kv = pair.Split(new char[] { '=' });
                if (kv.Length == 2)
                {
                    if (!dict.ContainsKey(kv[0]))
                    {
                        dict.Add(kv[0], kv[1]);
                    }
                    else
                    {
                        result = string.Format("Error: duplicate key '{0}' in command key/value pairs", kv[0]);
                        break;
                    }
                }
                else
                {
                    result = "Error: invalid command format";
                    break;
                }
            }

            // If no errors...
            if (result == null)
            {
                // Ensure a command has been specified
                if (dict.ContainsKey("cmd"))
                {
                    // Start command
                    if (dict["cmd"].ToLower() == "start")
                    {
                        // Set connection username, password, server, and mode if specified
                        if (dict.ContainsKey("username")) _username = dict["username"];
                        // Only username, password, server and mode can be set here; port keeps its
                        // current value.
                        if (dict.ContainsKey("password")) _password = dict["password"];
                        if (dict.ContainsKey("server")) _server = dict["server"];
                        if (dict.ContainsKey("mode")) _connectionMode = dict["mode"];

                        // Start data client / server
                        StartData();

                        // Return current status
                        result = "status=Started";
                    }

                    // Stop command
                    else if (dict["cmd"].ToLower() == "stop")
                    {
                        // Stop data client / server
                        StopData();

                        // Return current status
                        result = "status=Stopped";
                    }
                }
                else
                {
                    result = "Error: no command specified";
                }
            }

            // Null if cmd was neither start nor stop.
            return result;
        }

        /// <summary>
        /// Timer callback function
        /// </summary>
        private void Timer_Callback()
        {
            // Notify updated if quote collection has updates
            if (_quotes.Updated)
            {
                // Excel responds by calling RefreshData; Quotes.Updated is consumed here, so only
                // this callback should read it.
                _rtdUpdateEvent.UpdateNotify();
            }

            // Update subscribed symbols if needed
            if (_enableData && _symbols.Updated)
            {
                // Change subscribed symbols
                string symbols = _symbols.ToString();
                // An empty list clears the client's subscriptions.
                if (!string.IsNullOrEmpty(symbols))
                {
                    System.Diagnostics.Trace.TraceInformation("BrisaNix RtdServer: updating symbol list to '{0}'...", symbols);
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation("BrisaNix RtdServer: clearing symbol list...");
                }
                _client.Symbols = symbols;
            }
        }

        /// <summary>
        /// Refresh symbols-of-interest
        /// </summary>
        private void RefreshSymbols()
        {
            // Rebuilt from the current topics, so symbols of disconnected topics are dropped.
            _symbols.Clear();

            foreach (Request request in _topics.Values)
            {
                _symbols.Update(request);
            }
        }
        #endregion // Command functions

        #region Client functions

        /// <summary>
        /// Initialize client
        /// </summary>
        private void InitializeClient()
        {
            // Initialize login connection and quote client events
            Connection.StatusChange += new Connection.StatusChangeEventHandler(this.Connection_StatusChange);
            _client.NewQuote += new Client.NewQuoteEventHandler(this._client_NewQuote);
            _client.NewTimestamp += new Client.NewTimestampEventHandler(this._client_NewTimestamp);
            _client.Filter = Filter.Filtered;
        }

        /// <summary>
        /// Client connection status change event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void Connection_StatusChange(object sender, StatusChangeEventArgs e)
        {
            System.Diagnostics.Trace.TraceInformation("BrisaNix RTD Server: Connection status changed to '{0}'", e.NewStatus.ToString());
            _status = e.NewStatus.ToString();

            // Forward status change event to event clients
            this.OnStatusChange(e.PreviousStatus, e.NewStatus);
        }

        /// <summary>
        /// Client data client new timestamp event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void _client_NewTimestamp(object sender, velroria.Client.NewTimestampEventArgs e)
        {
        }

        /// <summary>
        /// Client data client new quote event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void _client_NewQuote(object sender, velroria.Client.NewQuoteEventArgs e)
        {
            try
            {
                // Exceptions are swallowed so a bad quote does not propagate back into the client
                // library's event.
                Quote quote = new Quote(e.Quote);

                _quotes.UpdateQuote(quote);
            }

            catch
            {
                // Ignore errors
            }
        }

        #endregion // Client functions
    }

    /// <summary>
    /// Quote field enum.
    /// </summary>
    internal enum Field { Symbol, Date, Timestamp, Bid, BidSize, Ask, AskSize, Last, LastSize, Open, High, Low, Close, Previous, PreviousLast, Volume, OI, OpenInterest, PreviousVolume, PreviousOI, PreviousOpenInterest, Invalid };
}
