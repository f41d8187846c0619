/*
 * Manages one process-wide market data feed connection that any number of registered clients
 * share. The first client registration creates a feed processor, a feed connector and a
 * message-servicing thread. Data received by the connector is queued, and the thread parses each
 * message and hands it to the processor. The processor's quote and timestamp events are then
 * passed to clients according to each client's filter and symbols. Whenever a client's symbols
 * change, every client's symbols are merged and pushed to the connector; with AutoClose, the
 * connection closes once no clients remain. Account settings such as server addresses are fetched
 * over HTTP as XML, a separate recovery connection can replay a symbol list after a listener
 * connects, and named internal settings are read and written as strings through Properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using velroria.Net;
using velroria.Parser;
using System.Threading;
using System.Xml;
using System.Net;
using Trace = System.Diagnostics.Trace;

namespace velroria
{
    // ----------------------------[ class Connection ]---------------------------
    /// <summary>
    /// Core functionalty for the velroria API, which provides services for
    /// connecting to velroRia and managing network connections and message
    /// processing.
    /// </summary>
    public static class Connection
    {
        #region Public Members

        /// <summary>
        /// Available properties for the velroria.Connection class..
        /// </summary>
        public interface IConnectionProperties
        {
            /// <summary>
            /// Reads or writes a setting by case-insensitive name; the implementation below
            /// forwards to GetProperty and SetProperty, so unknown or read-only names throw.
            /// </summary>
            object this[string property] { get; set; }
            /// <summary>
            /// Lowercase setting names; the implementation builds a new array on each read.
            /// </summary>
            string[] Names { get; }
        }

        /// <summary>
        /// Delegate used for the StatusChange event.
        /// </summary>
        public delegate void StatusChangeEventHandler(object sender, velroria.Net.StatusChangeEventArgs e);

        /// <summary>
        /// Event is triggered when the connection status changes.
        /// </summary>
        public static event StatusChangeEventHandler StatusChange;

        #endregion // Public Members

        #region Private Members
        
        /// <summary>
        /// Explicit server address; when it is empty and the mode is not a listener mode, the
        /// Server getter falls back to the primary stream server from user info.
        /// </summary>
        static string _server = "";
        /// <summary>
        /// Copied into the connector only when a symbol update finds Changed set.
        /// </summary>
        static ushort _port = 0;
        static string _username = "";
        static string _password = "";
        static ConnectionMode _mode = ConnectionMode.Default;
        /// <summary>
        /// Set by the connection setters and cleared by the symbol update methods once they have
        /// copied the settings into the connector, so new settings reach the connector only at that
        /// point.
        /// </summary>
        static bool _changed = false;
        /// <summary>
        /// Checked only in client_SymbolsChanged after a symbol change; calling UnregisterClient
        /// directly never closes the connection.
        /// </summary>
        static bool _autoClose = true;

        /// <summary>
        /// Copied into the connector as its data timeout during a symbol update while Changed is
        /// set.
        /// </summary>
        static uint _dataTimeout = 0;

        /// <summary>
        /// Guarded by _lock; true from Initialize until Close.
        /// </summary>
        static bool _initialized = false;
        /// <summary>
        /// Serializes Initialize and Close so the processor, connector and thread are built and
        /// torn down as one unit.
        /// </summary>
        static object _lock = new object();

        
        /// <summary>
        /// Start of the elapsed time shown in stats lines; set once when the type is initialized.
        /// </summary>
        static DateTime _startTime = DateTime.Now;
        /// <summary>
        /// Time of the last stats line; the reported rate is averaged over the time since then.
        /// </summary>
        static DateTime _lastUpdate = DateTime.Now;
        /// <summary>
        /// Total messages dequeued since startup.
        /// </summary>
        static long _messageCounter = 0;
        /// <summary>
        /// Messages dequeued since the last stats line; divided into a per-second rate when a line
        /// is traced, then reset.
        /// </summary>
        static long _messageRate = 0;
        /// <summary>
        /// Minimum seconds between stats lines; zero disables them.
        /// </summary>
        static int _statsInterval = 0;
        /// <summary>
        /// Raw filter text as last set, returned unchanged by GetProperty.
        /// </summary>
        static string _messageTraceFilter = "";
        /// <summary>
        /// All one-character filters from _messageTraceFilter, concatenated.
        /// </summary>
        static string _messageTraceFilters = "";
        /// <summary>
        /// Filters longer than one character from _messageTraceFilter.
        /// </summary>
        static List<string> _messageTraceRecordFilters = new List<string>();
        /// <summary>
        /// Int32.MinValue means no delay has been measured yet; it is reset on disconnect so the
        /// next timestamp is logged as a fresh baseline.
        /// </summary>
        static int _currentDelay = Int32.MinValue;
        /// <summary>
        /// Queue length sampled by ServiceMessageQueue and shown in timestamp and stats traces.
        /// </summary>
        static int _currentQueueSize = 0;
        /// <summary>
        /// Stats lines are traced only while the queue holds more messages than this.
        /// </summary>
        static int _queueThreshold = 0;
        /// <summary>
        /// Seconds by which the measured delay must move before it is traced again; zero or less
        /// disables all timestamp tracing.
        /// </summary>
        static int _timestampThreshold = 0;

        /// <summary>
        /// Master switch that every level getter combines with its own flag.
        /// </summary>
        static bool _traceEnabled = true;
        static bool _traceErrors = true;
        static bool _traceWarnings = true;
        static bool _traceInfo = true;
        static bool _traceDebug = true;
        /// <summary>
        /// Last in-sequence feed timestamp; DateTime.MinValue until the first one arrives.
        /// </summary>
        static DateTime _lastTimestamp = DateTime.MinValue;

        /// <summary>
        /// Exposed through TimestampCorrectionEnabled and the named properties.
        /// </summary>
        static bool _timestampCorrectionEnabled = true;
        static bool _timestampDelayEnabled = false;
        static string _multicast = "";
        /// <summary>
        /// When false, messages are not given to the processor; only timestamp messages are parsed,
        /// and only for delay tracing.
        /// </summary>
        static bool _feedProcessorEnabled = true;
        /// <summary>
        /// Set true by Close and false before each connect or symbol push; while it is false, a
        /// Retrying status under streaming version 3 resends all symbols.
        /// </summary>
        static bool _expectedDisconnection = false;

        /// <summary>
        /// Also used as the lock for every read or change of the client list.
        /// </summary>
        static List<IFeedClient> _clients = new List<IFeedClient>(); // list of registered clients
        /// <summary>
        /// Replaced by InitializeFeedConnector and set to null by ReleaseFeedConnector.
        /// </summary>
        static FeedConnector _connector = new FeedConnector();          // holds the feed connection

        /// <summary>
        /// Raw data waiting for the message thread; guarded by lock(_messages).
        /// </summary>
        static Queue<Stream> _messages = new Queue<Stream>();
        /// <summary>
        /// Kept set while _messages may hold items and reset under the same lock only after the
        /// queue is found empty, so a message posted concurrently always leaves it signaled.
        /// </summary>
        static ManualResetEvent _messageEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signaled by StopMessageThread to end ServiceEvents.
        /// </summary>
        static ManualResetEvent _exitEvent = new ManualResetEvent(false);
        static Thread _messageThread = null;
        /// <summary>
        /// Merged symbol list of all clients as last sent to the connector; null until the first
        /// symbol update and again after Close.
        /// </summary>
        static ISymbolList _symbols = null;
        /// <summary>
        /// Null before the first registration and after Close, when the quote accessors return null
        /// and the setters do nothing.
        /// </summary>
        static FeedProcessor _processor = null;
        /// <summary>
        /// Backs the public Properties indexer.
        /// </summary>
        static IConnectionProperties _properties = new ConnectionProperties();

        /// <summary>
        /// Parsed recovery messages waiting for the message thread; guarded by
        /// lock(_recoveryMessages).
        /// </summary>
        static Queue<Message> _recoveryMessages = new Queue<Message>();
        /// <summary>
        /// Kept set while recovery messages may be queued, following the same pattern as
        /// _messageEvent.
        /// </summary>
        static ManualResetEvent _recoveryMessageEvent = new ManualResetEvent(false);
        /// <summary>
        /// Thread started by AsyncSymbolRecovery to build the recovery connection.
        /// </summary>
        static Thread _recoveryThread = null;

        /// <summary>
        /// This field and the fields below are filled by RefreshUserInfo and cleared together by
        /// ClearUserInfo.
        /// </summary>
        static string _userInfoXml = "";
        static string _userStatus = "";
        static string _userCredentials = "";
        static string _userExchanges = "";
        static string _userService = "";
        static int _userMaxSymbols = 0;
        static string _userPrimaryStreamServer = "";
        static string _userSecondaryStreamServer = "";
        static string _userRecoveryStreamServer = "";
        static string _userPrimaryHistoricalServer = "";
        static string _userSecondaryHistoricalServer = "";
        static string _userLegacyPrimaryHistoricalServer = "";
        static string _userLegacySecondaryHistoricalServer = "";
        /// <summary>
        /// Symbols replayed through the recovery connection; kept apart from _symbols.
        /// </summary>
        static SymbolList _recoverySymbols = null;
        /// <summary>
        /// Recovery connection in use; set by StartSymbolRecovery and released once recovery
        /// completes and the connection drops.
        /// </summary>
        static Net.Connector _recoveryConnector = null;
        /// <summary>
        /// True from SetRecoverySymbols until a recovery run begins.
        /// </summary>
        static bool _recoveryPending = false;
        /// <summary>
        /// Set when the recovery stream sends a timestamp message; tells the recovery status
        /// handler to let go of the connector.
        /// </summary>
        static bool _recoveryComplete = false;
        /// <summary>
        /// SetProperty accepts only "2" or "3"; a value beginning with "3" selects SymbolListEx and
        /// the merged-list update path.
        /// </summary>
        static string _streamingVersion = "2";

        #endregion // Private Members

        /// <summary>
        /// Creates a new processor and routes its timestamp, quote, book quote and OHLC quote
        /// events to the dispatch methods below; any failure is traced and not rethrown.
        /// </summary>
        static void InitializeFeedProcessor()
        {
            try
            {
                _processor = new FeedProcessor();
                _processor.NewTimestamp += new FeedProcessor.NewTimestampEventHandler(OnNewTimestamp);
                _processor.NewQuote += new FeedProcessor.NewQuoteEventHandler(OnNewQuote);
                _processor.NewBookQuote += new FeedProcessor.NewBookQuoteEventHandler(OnNewBookQuote);
                _processor.NewOHLCQuote += new FeedProcessor.NewOHLCQuoteEventHandler(OnNewOHLCQuote);
            }
            catch (Exception ex)
            {
                if (TraceErrors) Trace.TraceError("Error initializing Feed Processor: {0}", ex.Message);
            }
        }
        
        /// <summary>
        /// Detaches the handlers and drops the processor; the finally block clears the reference
        /// even if detaching throws, so the quote accessors return null afterwards.
        /// </summary>
        static void ReleaseFeedProcessor()
        {
            try
            {
                if (_processor != null)
                {
                    _processor.NewTimestamp -= new FeedProcessor.NewTimestampEventHandler(OnNewTimestamp);
                    _processor.NewQuote -= new FeedProcessor.NewQuoteEventHandler(OnNewQuote);
                    _processor.NewBookQuote -= new FeedProcessor.NewBookQuoteEventHandler(OnNewBookQuote);
                    _processor = null;
                }
            }
            catch (Exception ex)
            {
                if (TraceErrors) Trace.TraceError("Error releasing Feed Processor: {0}", ex.Message);
            }
            finally
            {
                _processor = null;
            }
        }
        
        /// <summary>
        /// Replaces the connector created at type initialization with a new one whose received data
        /// goes to OnReceive and whose status changes go to OnStatusChange.
        /// </summary>
        static void InitializeFeedConnector()
        {
            try
            {
                _connector = new FeedConnector();
                _connector.Receive += new Net.Connector.ReceiveEventHandler(OnReceive);
                _connector.StatusChange += new Net.Connector.StatusChangeEventHandler(OnStatusChange);
            }
            catch (Exception ex)
            {
                if (TraceErrors) Trace.TraceError("Error initializing Feed Connector: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Disconnects and detaches the connector; the finally block clears the reference even on
        /// failure, so Initialize must create a new connector before the connection can be used
        /// again.
        /// </summary>
        static void ReleaseFeedConnector()
        {
            try
            {
                if (_connector != null)
                {
                    if (TraceInfo) Trace.TraceInformation("Releasing feed connector: connection closing...");
                    _connector.Disconnect();
                    _connector.Receive -= new Net.Connector.ReceiveEventHandler(OnReceive);
                    _connector.StatusChange -= new Net.Connector.StatusChangeEventHandler(OnStatusChange);
                    _connector = null;
                }
            }
            catch (Exception ex)
            {
                if (TraceErrors) Trace.TraceError("Error releasing Feed Connector: {0}", ex.Message);
            }
            finally
            {
                _connector = null;
            }
        }

        /// <summary>
        /// Handles connector status changes in a fixed order: trace, forward to StatusChange
        /// subscribers with the connector as sender, turn failures into client errors, then start
        /// recovery or resend symbols when needed.
        /// </summary>
        static void OnStatusChange(object sender, Net.StatusChangeEventArgs e)
        {
            if (TraceInfo) 
                Trace.TraceInformation("Connection status changed from '{0}' to '{1}'",
                    e.PreviousStatus.ToString(), e.NewStatus.ToString());
            if (StatusChange != null) 
                StatusChange(sender, e);

            // Error becomes ServerLockout when the connector reports a lockout and
            // ConnectionFailure otherwise; a change from Connected straight to Disconnected
            // becomes UnexpectedDisconnection. Other transitions raise no client error.
            if (e.NewStatus == Status.Error)
            {
                if (_connector != null && _connector.ClientLockout)
                    EventError(Error.ServerLockout, "Client locked out by the server");
                else
                    EventError(Error.ConnectionFailure, "Connection failed");
            }
            else if (e.PreviousStatus == Status.Connected && e.NewStatus == Status.Disconnected)
                EventError(Error.UnexpectedDisconnection, "Remote host disconnected");

            // Recovery runs only in a listener mode with recovery symbols set and still pending;
            // AsyncSymbolRecovery clears the pending flag, so each SetRecoverySymbols call starts
            // at most one run.
            if (e.NewStatus == Net.Status.Connected &&
                IsListener(_mode) &&
                _recoverySymbols != null &&
                _recoveryPending)
            {
                AsyncSymbolRecovery();
            }
            // Clear the current connection delay when the connection is lost.
            if (Status.Disconnected == e.NewStatus) _currentDelay = Int32.MinValue;

            // Under streaming version 3, a retry not caused by Close hands the connector the union
            // of every client's current symbols through AllSymbols, so the reconnected stream gets
            // the full list again.
            if ((e.NewStatus == Status.Retrying) && !_expectedDisconnection
                && (StreamingVersion == "3"))
            {
                _expectedDisconnection = false;
                _connector.Symbols = AllSymbols;
            }

        }

        /// <summary>
        /// This handler and the three below pass processor events to the dispatch methods, which
        /// choose the receiving clients.
        /// </summary>
        static void OnNewTimestamp(object sender, FeedProcessor.NewTimestampEventArgs e)
        {
            EventNewTimestamp(e.Timestamp);
        }

        static void OnNewQuote(object sender, FeedProcessor.NewQuoteEventArgs e)
        {
            EventNewQuote(e.Quote);
        }

        static void OnNewBookQuote(object sender, FeedProcessor.NewBookQuoteEventArgs e)
        {
            EventNewBookQuote(e.BookQuote);
        }

        static void OnNewOHLCQuote(object sender, FeedProcessor.NewOHLCQuoteEventArgs e)
        {
            EventNewOHLCQuote(e.OHLCQuote);
        }

        /// <summary>
        /// velroRia feed user name.
        /// </summary>
        public static string Username
        {
            get { return Connection._username; }
            set
            {
                // A new user name clears cached user info, so server addresses are fetched again
                // for that user; an equal value changes nothing.
                if (Connection._username != value)
                {
                    Connection._username = value;
                    Connection._changed = true;
                    ClearUserInfo();
                }
            }
        }

        /// <summary>
        /// velroRia feed user password.
        /// </summary>
        public static string Password
        {
            get { return Connection._password; }
            set
            {
                // Unlike Username, a password change only marks the settings as changed and keeps
                // the cached user info.
                if (Connection._password != value)
                {
                    Connection._password = value;
                    Connection._changed = true;
                }
            }
        }

        /// <summary>
        /// The hostname / IP address of the velroRia feed server.
        /// </summary>
        public static string Server
        {
            // An explicit server takes precedence. Otherwise, outside listener modes, the primary
            // stream server from user info is used, fetched over the network if not yet cached. A
            // failed fetch is traced and the getter returns the empty cached value. Example: with
            // _server empty, TCPClient mode and nothing cached, RefreshUserInfo runs and its
            // primary address is returned. UpdateSymbols reads this getter when settings change,
            // so that update can block on the fetch.
            get 
            {
                string server = Connection._server;
                if (!IsListener(_mode) && String.IsNullOrEmpty(server))
                {
                    if (String.IsNullOrEmpty(_userPrimaryStreamServer))
                    {
                        try { RefreshUserInfo(); }
                        catch (Exception ex)
                        {
                            if (_traceErrors) Trace.TraceError(ex.Message);
                        }
                    }
                    server = _userPrimaryStreamServer;
                }
                return server;
                
            }
            set 
            { 
                if (Connection._server != value)
                {
                    Connection._server = value;
                    Connection._changed = true;
                }
            }
        }

        /// <summary>
        /// The hostname / IP address of the secondary velroRia feed server.
        /// </summary>
        internal static string SecondaryServer
        {            
            // Returns the secondary server name/address that was retrieved 
            // from the user info query.
            get
            {
                // Has no setter, so it stays empty until RefreshUserInfo succeeds.
                string server = Connection._userSecondaryStreamServer;
                return server;
            }
        }


        /// <summary>
        /// The velroRia feed server port.
        /// </summary>
        public static ushort Port
        {
            get { return Connection._port; }
            set 
            { 
                // Takes effect at the next symbol update that finds Changed set.
                if (Connection._port != value)
                { 
                    Connection._port = value;
                    Connection._changed = true;
                }
            }
        }

        /// <summary>
        /// Specifies the feed connection mode: TCP or UDP.
        /// </summary>
        public static ConnectionMode Mode
        {
            get { return Connection._mode; }
            // Switching into a listener mode while clients are registered initializes if needed
            // and connects at once, without marking the settings as changed. Any other change only
            // marks them as changed, so the new mode reaches the connector at the next symbol
            // update.
            set
            {
                if (Connection._mode != value)
                {
                    Connection._mode = value;
                    if (IsListener(_mode) && _clients.Count > 0)
                    {
                        Initialize();
                        if (TraceInfo)
                            Trace.TraceInformation("Establishing listener connection...");
                        _expectedDisconnection = false;
                        _connector.Connect();
                    }
                    else
                        Connection._changed = true;
                }
            }
        }

        /// <summary>
        /// Specifies the timeout interval in which data must arrive on the
        /// feed connection.
        /// </summary>
        public static uint DataTimeout
        {
            get { return Connection._dataTimeout; }
            set
            {
                // An equal value does not mark the settings as changed.
                if (Connection._dataTimeout != value)
                {
                    Connection._dataTimeout = value;
                    Connection._changed = true;
                }
            }
        }

        /// <summary>
        /// Indicates whether or not any connection settings have changed
        /// </summary>
        public static bool Changed
        {
            get { return Connection._changed; }
            // Setting false drops pending setting changes, so they are not copied into the
            // connector.
            set { Connection._changed = value; }
        }


        /// <summary>
        /// Indicates (if true) that the feed connection will be closed when the 
        /// last client is unregistered.
        /// </summary>
        public static bool AutoClose
        {
            get { return Connection._autoClose; }
            set { Connection._autoClose = value; }
        }

        /// <summary>
        /// Provides a means of accessing internal connection properties by specifying
        /// the property name as a string.
        /// </summary>
        public static IConnectionProperties Properties { get { return _properties; } }

        #region Private properties
        
        /// <summary>
        /// Indicates whether or not any trace messages will be generated.
        /// </summary>
        static internal bool TraceEnabled
        {
            // Master switch. Each level getter below ANDs it with its own flag, while each setter
            // stores only the level's flag. Example: with TraceEnabled false, TraceErrors reads
            // false even when its flag is true, and reads true again once the master switch is
            // turned back on.
            get { return Connection._traceEnabled; }
            set { Connection._traceEnabled = value; }
        }

        /// <summary>
        /// Controls whether or not error messages will be logged.
        /// </summary>
        static internal bool TraceErrors
        {
            // GetProperty returns the stored flag alone, not this combined value.
            get { return Connection._traceEnabled && Connection._traceErrors; }
            set { Connection._traceErrors = value; }
        }

        /// <summary>
        /// Controls whether or not warning (potential error) messages will be logged.
        /// </summary>
        static internal bool TraceWarnings
        {
            get { return Connection._traceEnabled && Connection._traceWarnings; }
            set { Connection._traceWarnings = value; }
        }


        /// <summary>
        /// Controls whether or not informative (general) messages will be logged.
        /// </summary>
        static internal bool TraceInfo
        {
            get { return Connection._traceEnabled && Connection._traceInfo; }
            set { Connection._traceInfo = value; }
        }

        /// <summary>
        /// Controls whether or not debug messages will be logged.
        /// </summary>
        static internal bool TraceDebug
        {
            get { return Connection._traceEnabled && Connection._traceDebug; }
            set { Connection._traceDebug = value; }
        }

        /// <summary>
        /// Indicates (if true) that timestamp messages will be used to record 
        /// the current quote timestamp (default setting).
        /// MANUALLY SETTING THIS PROPERTY IS NOT RECOMMENDED.
        /// </summary>
        static internal bool TimestampCorrectionEnabled
        {
            // Read and written here and through the named properties.
            get { return Connection._timestampCorrectionEnabled; }
            set { Connection._timestampCorrectionEnabled = value; }
        }

        /// <summary>
        /// Indicates (if true) that arriving messages (those not of the Timestamp 
        /// message class) will be timestamped to the current time in milliseconds.
        /// MANUALLY SETTING THIS PROPERTY IS NOT RECOMMENDED.
        /// </summary>
        static internal bool TimestampDelayEnabled
        {
            // Read and written here and through the named properties.
            get { return Connection._timestampDelayEnabled; }
            set { Connection._timestampDelayEnabled = value; }
        }

        /// <summary>
        /// IP address of the primary historical data server.
        /// </summary>
        static internal string PrimaryHistoricalServer
        {
            // Filled from the server entry of type "historicalv2".
            get { return Connection._userPrimaryHistoricalServer; }
        }


        /// <summary>
        /// IP address of the primary legacy (flat file) historical data server.
        /// </summary>
        static internal string LegacyPrimaryHistoricalServer
        {
            // Filled from the server entry of type "historical".
            get { return Connection._userLegacyPrimaryHistoricalServer; }
        }

        /// <summary>
        /// IP address of the recovery streaming server (for symbol recovery).
        /// </summary>
        static internal string RecoveryStreamServer
        {
            // StartSymbolRecovery fetches user info when this is empty.
            get { return Connection._userRecoveryStreamServer; }
        }

        /// <summary>
        /// Indicates the requested streaming version to use (default "2").
        /// </summary>
        static internal string StreamingVersion
        {
            get { return Connection._streamingVersion; }
        }

        /// <summary>
        /// Specifies the optional multicast stream to receive over UDP.
        /// </summary>
        static internal string Multicast
        {
            // SetProperty stores this only after it parses as an IP address.
            get { return Connection._multicast; }
        }
        
        
        /// <summary>
        /// Numeric form of the streaming version. TryParse sets version to zero on failure, so the
        /// fallback 2.0 is returned explicitly. "3" gives 3.0 and an unparsable value gives 2.0;
        /// parsing uses the current culture.
        /// </summary>
        static internal float StreamVersion
        {
            get 
            {
                float version = 2.0f;
                if (!float.TryParse(_streamingVersion, out version))
                    return 2.0f;
                return version;
            }
        }

        #endregion

        /// <summary>
        /// Retrieves the value of a private member.
        /// </summary>
        /// <param name="property">The string name of the property.
        /// <para>Allowed values are:</para>
        /// <list type="bullet">
        /// <item>
        /// <description>TraceEnabled</description>
        /// </item>
        /// <item>
        /// <description>TraceErrors</description>
        /// </item>
        /// <item>
        /// <description>TraceWarnings</description>
        /// </item>
        /// <item>
        /// <description>TraceInfo</description>
        /// </item>
        /// <item>
        /// <description>TraceDebug</description>
        /// </item>
        /// <item>
        /// <description>MessageTraceFilter</description>
        /// </item>
        /// <item>
        /// <description>StatsInterval</description>
        /// </item>
        /// <item>
        /// <description>QueueThreshold</description>
        /// </item>
        /// <item>
        /// <description>TimestampThreshold</description>
        /// </item>
        /// <item>
        /// <description>TimestampCorrectionEnabled</description>
        /// </item>
        /// <item>
        /// <description>TimestampDelayEnabled</description>
        /// </item>
        /// <item>
        /// <description>FeedProcessorEnabled</description>
        /// </item>
        /// <item>
        /// <description>Multicast</description>
        /// </item>
        /// <item>
        /// <description>UserInfoXml</description>
        /// </item>
        /// <item>
        /// <description>UserStatus</description>
        /// </item>
        /// <item>
        /// <description>UserCredentials</description>
        /// </item>
        /// <item>
        /// <description>UserServiceLevel</description>
        /// </item>
        /// <item>
        /// <description>UserExchanges</description>
        /// </item>
        /// <item>
        /// <description>PrimaryStreamServer</description>
        /// </item>
        /// <item>
        /// <description>SecondaryStreamServer</description>
        /// </item>
        /// <item>
        /// <description>RecoveryStreamServer</description>
        /// </item>
        /// <item>
        /// <description>PrimaryHistoricalServer</description>
        /// </item>
        /// <item>
        /// <description>SecondaryHistoricalServer</description>
        /// </item>
        /// <item>
        /// <description>ClientLockout</description>
        /// </item>
        /// <item>
        /// <description>RecoverySymbols</description>
        /// </item>
        /// <item>
        /// <description>StreamingVersion</description>
        /// </item>
        /// <item>
        /// <description>UserMaxSymbols</description>
        /// </item>
        /// </list>
        /// </param>
        /// <returns>The value of the property.</returns>
        static internal object GetProperty(string property)
        {
            // Stays null for an unknown name, which the check after the switch turns into an
            // exception.
            object obj = null; // return value
            
            // The name is trimmed and lowercased, so " TraceInfo " and "traceinfo" reach the same
            // case; a null name throws NullReferenceException.
            switch (property.Trim().ToLower())
            {
                case "traceenabled": 
                    obj = _traceEnabled; break;

                // Returns the stored flag alone, unlike the TraceErrors property, which also
                // requires TraceEnabled.
                case "traceerrors":
                    obj = _traceErrors; break;

                case "tracewarnings":
                    obj = _traceWarnings; break;

                case "traceinfo":
                    obj = _traceInfo; break;

                case "tracedebug":
                    obj = _traceDebug; break;

                case "messagetracefilter":
                    obj = _messageTraceFilter; break;

                case "statsinterval":
                    obj = _statsInterval; break;

                case "queuethreshold":
                    obj = _queueThreshold; break;

                case "timestampthreshold":
                    obj = _timestampThreshold; break;

                case "timestampcorrectionenabled":
                    obj = _timestampCorrectionEnabled; break;

                case "timestampdelayenabled":
                    obj = _timestampDelayEnabled; break;

                case "feedprocessorenabled":
                    obj = _feedProcessorEnabled; break;
                    
                case "multicast":
                    obj = _multicast; break;

                case "userinfoxml": 
                    obj = _userInfoXml; break;

                case "userstatus":
                    obj = _userStatus; break;

                case "usercredentials":
                    obj = _userCredentials; break;

                case "userservicelevel":
                    obj = _userService; break;

                case "userexchanges":
                    obj = _userExchanges; break;

                case "primarystreamserver": 
                    obj = _userPrimaryStreamServer; break;

                case "secondarystreamserver":
                    obj = _userSecondaryStreamServer; break;

                case "recoverystreamserver":
                    obj = _userRecoveryStreamServer; break;

                case "primaryhistoricalserver":
                    obj = _userPrimaryHistoricalServer; break;

                case "secondaryhistoricalserver":
                    obj = _userSecondaryHistoricalServer; break;

                // Read live from the connector; false when no connector exists, as after Close.
                case "clientlockout":
                    obj = (_connector != null) ? _connector.ClientLockout : false; break;

                // Returns the recovery list's symbol text, or an empty string when no recovery
                // list is set.
                case "recoverysymbols":
                    // The FeedConnector has only one symbols list, so external consumers need to
                    // be handled by a separate list.
                    obj = (_recoverySymbols != null) ? _recoverySymbols.Symbols : ""; break;

                case "streamingversion":
                    obj = _streamingVersion; break;
                
                case "usermaxsymbols":
                    obj = _userMaxSymbols; break;
            }

            // Unknown names throw a plain Exception instead of returning null.
            if (null == obj)
            {
                throw new Exception("Invalid property");
            }

            return obj;    
        }

        /// <summary>
        /// Sets the value of an internal property.
        /// </summary>
        /// <param name="property">The string name of the property.
        /// <para>Allowed values are:</para>
        /// <list type="bullet">
        /// <item><description>TraceEnabled</description></item>
        /// <item><description>TraceErrors</description></item>
        /// <item><description>TraceWarnings</description></item>
        /// <item><description>TraceInfo</description></item>
        /// <item><description>TraceDebug</description></item>
        /// <item><description>MessageTraceFilter</description></item>
        /// <item><description>StatsInterval</description></item>
        /// <item><description>QueueThreshold</description></item>
        /// <item><description>TimestampThreshold</description></item>
        /// <item><description>TimestampCorrectionEnabled</description></item>
        /// <item><description>TimestampDelayEnabled</description></item>
        /// <item><description>FeedProcessorEnabled</description></item>
        /// <item><description>Multicast</description></item>
        /// <item><description>RecoverySymbols</description></item>
        /// <item><description>StreamingVersion</description></item>
        /// </list>
        /// </param>
        /// <param name="value">The property value to set.</param>
        static internal void SetProperty(string property, object value)
        {
            // ToString is called on the value first, so a null value throws NullReferenceException
            // before any name is checked; valueStr is the lowercased form used by the boolean and
            // enumerated settings.
            string valueStr = value.ToString().ToLower();
            string[] parseFilters;
            IPAddress ip;

            // The name is lowercased but not trimmed here, so a name with surrounding spaces
            // reaches the default case and throws.
            switch (property.ToLower())
            {
                case "traceenabled":
                    // Any value other than "no", "false" or "0", compared case-insensitively,
                    // counts as true; "No" gives false, while "off" or an empty string gives true.
                    // The other boolean settings below follow the same rule.
                    _traceEnabled = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                case "traceerrors":
                    _traceErrors = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                case "tracewarnings":
                    _traceWarnings = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                case "traceinfo":
                    _traceInfo = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                case "tracedebug":
                    _traceDebug = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                // The raw text is kept for GetProperty and split on commas: one-character entries
                // are concatenated into _messageTraceFilters and longer ones go to
                // _messageTraceRecordFilters. Example: "Q,*,3A" gives "Q*" and the list ["3A"].
                // Both are rebuilt on each call, so an empty value clears every filter.
                case "messagetracefilter":
                    _messageTraceFilter = value.ToString();
                    _messageTraceFilters = "";
                    _messageTraceRecordFilters = new List<string>();
                    if (!String.IsNullOrEmpty(_messageTraceFilter))
                    {
                        parseFilters = _messageTraceFilter.Split(',');
                        foreach (string filter in parseFilters)
                        {
                            if (filter.Length == 1)
                                _messageTraceFilters += filter;
                            else
                                _messageTraceRecordFilters.Add(filter);
                        }
                    }
                    break;

                // Int32.Parse throws FormatException or OverflowException on a bad value, and the
                // old value is kept.
                case "statsinterval":
                    _statsInterval = Int32.Parse(value.ToString());
                    break;

                case "queuethreshold":
                    _queueThreshold = Int32.Parse(value.ToString());
                    break;

                case "timestampthreshold":
                    _timestampThreshold = Int32.Parse(value.ToString());
                    break;

                case "timestampcorrectionenabled":
                    _timestampCorrectionEnabled = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                case "timestampdelayenabled":
                    _timestampDelayEnabled = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;

                case "feedprocessorenabled":
                    _feedProcessorEnabled = (valueStr != "no" && valueStr != "false") &&
                        (valueStr != "0");
                    break;
                    
                case "multicast":
                    // An empty value clears the setting; any other value must parse as an IP
                    // address and is stored lowercased.
                    if (String.IsNullOrEmpty(valueStr)) _multicast = "";
                    else
                    {
                        if (IPAddress.TryParse(valueStr, out ip))
                            _multicast = valueStr;
                        else
                            throw new Exception("Invalid property value: must be a valid IP");
                    }
                    break;
                // Values fetched by RefreshUserInfo and the live lockout flag can only be read;
                // writing them throws.
                case "userinfoxml": throw new Exception("Property is read only");
                case "userstatus": throw new Exception("Property is read only");
                case "usercredentials": throw new Exception("Property is read only");
                case "userservicelevel": throw new Exception("Property is read only");
                case "userexchanges": throw new Exception("Property is read only");
                case "primarystreamserver": throw new Exception("Property is read only");
                case "secondarystreamserver": throw new Exception("Property is read only");
                case "recoverystreamserver": throw new Exception("Property is read only");
                case "primaryhistoricalserver": throw new Exception("Property is read only");
                case "secondaryhistoricalserver": throw new Exception("Property is read only");
                case "clientlockout": throw new Exception("Property is read only");
                    
                // Any text is accepted here; SetRecoverySymbols wraps failures in its own
                // exception, and an empty value cancels pending recovery.
                case "recoverysymbols":
                    // The FeedConnector has only one symbols list, so external consumers need to
                    // be handled by a separate list.
                    SetRecoverySymbols(value.ToString());
                    break;

                // Only the exact strings "2" and "3" are accepted. The version is checked at each
                // later symbol update, but an existing _symbols list object is kept.
                case "streamingversion":
                    if (valueStr == "2" || valueStr == "3")
                        _streamingVersion = valueStr;
                    else
                        throw new Exception("Invalid property value");
                    break;

                case "usermaxsymbols": throw new Exception("Property is read only");
                // Unknown names throw, and so do names that GetProperty accepts but this switch
                // treats as read only.
                default: throw new Exception("Invalid property");
                    
            }
        }

        /// <summary>
        /// Retrieves a Quote object corresponding with the last active market quote
        /// for the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol for which a quote should be returned.</param>
        /// <returns>The last quote object for the given symbol.</returns>
        static public Quote GetQuote(string symbol)
        {
            // Returns null when no processor exists (before the first registration or after
            // Close), when the symbol has no cached quote, or when the lookup throws.
            Quote quote = null;

            try
            {
                quote = (_processor != null && _processor.Quotes.ContainsKey(symbol)) ?
                    _processor.Quotes[symbol] : null;
            }
            catch { }

            return quote;
        }

        /// <summary>
        /// Sets the last quote object for a specific symbol.
        /// </summary>
        /// <param name="quote">The quote object to set.</param>
        static public void SetQuote(Quote quote)
        {
            try
            {
                // Inserts or replaces the entry keyed by the quote's symbol. Without a processor
                // the quote is dropped, and any exception, such as one from a null quote, is
                // swallowed.
                if (_processor != null)
                {
                    if (_processor.Quotes.ContainsKey(quote.Symbol))
                        _processor.Quotes[quote.Symbol] = quote;
                    else
                        _processor.Quotes.Add(quote.Symbol, quote);
                }
            }
            catch { }
        }

        /// <summary>
        /// Retrieves a Book Quote object corresponding with the last active market 
        /// quote for the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol for which a quote should be returned.</param>
        /// <returns>The last book quote object for the given symbol.</returns>
        static public BookQuote GetBookQuote(string symbol)
        {
            // Same lookup rules as GetQuote, against the book quote cache.
            BookQuote bookQuote = null;

            try
            {
                bookQuote = (_processor != null && _processor.BookQuotes.ContainsKey(symbol)) ?
                    _processor.BookQuotes[symbol] : null;
            }
            catch { }

            return bookQuote;
        }


        /// <summary>
        /// Sets the last book quote object for a specific symbol.
        /// </summary>
        /// <param name="bookQuote">The book quote object to set.</param>
        static public void SetQuote(BookQuote bookQuote)
        {
            try
            {
                // Same insert-or-replace rule as the quote overload, against the book quote cache.
                if (_processor != null)
                {
                    if (_processor.BookQuotes.ContainsKey(bookQuote.Symbol))
                        _processor.BookQuotes[bookQuote.Symbol] = bookQuote;
                    else
                        _processor.BookQuotes.Add(bookQuote.Symbol, bookQuote);
                }
            }
            catch { }
        }

        /// <summary>
        /// Retrieves the last cumulative volume information for a specific symbol.
        /// </summary>
        /// <param name="symbol">A string representing the symbol.</param>
        /// <returns>The cumulative volume information for the given symbol.</returns>
        static public CumulativeVolume GetCumulativeVolume(string symbol)
        {
            // Same lookup rules as GetQuote, against the cumulative volume cache.
            CumulativeVolume cumulativeVolume = null;

            try
            {
                cumulativeVolume = (_processor != null && 
                    _processor.CumulativeVolumes.ContainsKey(symbol)) ?
                    _processor.CumulativeVolumes[symbol] : null;
            }
            catch {}
            return cumulativeVolume;
        }


        /// <summary>
        /// Sets the cumulative volume for a specific symbol.
        /// </summary>
        /// <param name="cumulativeVolume">The cumulative volume object to set.</param>
        static public void SetCumulativeVolume(CumulativeVolume cumulativeVolume)
        {
            try
            {
                // Same insert-or-replace rule, keyed by the volume's symbol.
                if (_processor != null)
                {
                    if (_processor.CumulativeVolumes.ContainsKey(cumulativeVolume.Symbol))
                        _processor.CumulativeVolumes[cumulativeVolume.Symbol] = cumulativeVolume;
                    else
                        _processor.CumulativeVolumes.Add(cumulativeVolume.Symbol, cumulativeVolume);
                }
            }
            catch { }
        }


        /// <summary>
        /// Retrieves a OHLC Quote object corresponding with the last active market 
        /// quote for the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol for which a quote should be returned.</param>
        /// <returns>The last OHLC quote object for the given symbol.</returns>
        static public OHLCQuote GetOHLCQuote(string symbol)
        {
            // Same lookup rules as GetQuote, against the OHLC quote cache.
            OHLCQuote ohlcQuote = null;

            try
            {
                ohlcQuote = (_processor != null && _processor.OHLCQuotes.ContainsKey(symbol)) ?
                    _processor.OHLCQuotes[symbol] : null;
            }
            catch { }

            return ohlcQuote;
        }

        /// <summary>
        /// Only UDPListener and TCPListener count; Default and the client and HTTP modes do not.
        /// </summary>
        static bool IsListener(ConnectionMode mode)
        {
            return ConnectionMode.UDPListener == mode || ConnectionMode.TCPListener == mode;
        }

        /// <summary>
        /// Closes the connection to velroRia and releases all resources.
        /// </summary>
        static public void Close()
        {
            // Runs under _lock so it cannot interleave with Initialize. It marks the disconnection
            // as expected first, so a Retrying status raised during teardown does not resend
            // symbols.
            lock (_lock)
            {
                _expectedDisconnection = true;

                if (_initialized)
                {
                    try
                    {
                        // Order matters: the connector is detached first so no new data is queued,
                        // the message thread is stopped before the processor it uses is dropped,
                        // and clients are unregistered and the merged list forgotten last.
                        ReleaseFeedConnector();

                        StopMessageThread();

                        ReleaseFeedProcessor();

                        UnregisterAllClients();
                        _symbols = null;
                    }
                    catch (Exception ex)
                    {
                        if (TraceErrors) Trace.TraceError("Error closing connection: {0}", ex.Message);
                    }
                    
                    // Cleared even after a failure, so the next registration builds fresh objects.
                    _initialized = false;
                }
            }
        }


        /// <summary>
        /// Clears the internal quote data cache.
        /// </summary>
        public static void ClearCache()
        {
            // Has no effect before initialization or after Close, when no processor exists.
            if (_processor != null) _processor.ClearCache();
        }

        static void Initialize()
        {
            lock (_lock) // ensure the connection is only initialized once.
            {
                if (!_initialized)
                {
                    // The processor is created before the thread starts, so the thread always has
                    // a processor to hand queued messages to.
                    InitializeFeedProcessor();
                    InitializeFeedConnector();
                    StartMessageThread();

                    _initialized = true;
                }
            }
        }

        static void StartMessageThread()
        {
            // Created with default settings, so it is a foreground thread and keeps the process
            // alive until Close stops it.
            Thread thread = new Thread(ServiceEvents);
            thread.Start();
            _messageThread = thread;
        }

        static void StopMessageThread()
        {
            // Wakes ServiceEvents through the exit handle; the handle is reset afterwards so a
            // thread started later does not see an old exit signal.
            _exitEvent.Set();
            // A nice clean way to wait for the message thread to terminate.
            while (_messageThread.ThreadState == ThreadState.Running) 
                Thread.Sleep(100);

            _exitEvent.Reset();
            _messageThread = null;
        }

        static void ClearMessageQueue()
        {
            // Uses the same lock as PostMessage, so clearing the queue and resetting the event
            // cannot lose a message posted in between.
            lock (_messages)
            {
                _messages.Clear();
                _messageEvent.Reset();
            }
        }


        /// <summary>
        /// Registers a client once; a duplicate only has Registered set again. Any registration
        /// initializes the shared connection if it is not already initialized. A client with a
        /// non-default filter may open the connection at once, while a default-filter client waits
        /// until its symbols change and UpdateSymbols pushes them.
        /// </summary>
        static internal void RegisterClient(IFeedClient client)
        {
            lock (_clients)
            {
                try
                {
                    if (!_clients.Contains(client))
                    {
                        Initialize(); // setup the connection

                        _clients.Add(client);
                        // Symbol changes drive merging, connector updates and auto-close through
                        // client_SymbolsChanged.
                        client.SymbolsChanged += new EventHandler(client_SymbolsChanged);
                        if (default(Filter) != client.Filter)
                        {
                            // The flag is true for Default, UDPClient, TCPClient, HTTPRefresh and
                            // HTTPStream. In those modes a connect needs a non-empty merged list;
                            // in any other mode the connector is connected whenever it is
                            // disconnected.
                            bool isListener = ConnectionMode.Default == _mode ||
                                ConnectionMode.UDPClient == _mode ||
                                ConnectionMode.TCPClient == _mode ||
                                ConnectionMode.HTTPRefresh == _mode ||
                                ConnectionMode.HTTPStream == _mode;
                            bool hasSymbols = !isListener || ((_symbols != null) && !_symbols.IsEmpty);
                            if (Status.Disconnected == _connector.Status && hasSymbols)
                            {
                                _expectedDisconnection = false;
                                _connector.Connect();
                            }
                        }

                    }
                    // Reached for new and already registered clients alike, but skipped when an
                    // exception is thrown above.
                    client.Registered = true;
                }
                catch (Exception ex)
                {
                    // Registration errors are only traced; callers can check Registered to see the
                    // outcome.
                    if (TraceErrors) Trace.TraceError("Error registering client: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes a client and its symbol-change handler; it does not recompute the merged symbols
        /// or close the connection.
        /// </summary>
        static internal void UnregisterClient(IFeedClient client)
        {
            lock (_clients)
            {
                try
                {
                    if (_clients.Contains(client))
                    {
                        _clients.Remove(client);
                        client.SymbolsChanged -= new EventHandler(client_SymbolsChanged);
                    }
                    client.Registered = false;

                }
                catch (Exception ex)
                {
                    if (TraceErrors) Trace.TraceError("Error unregistering client: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Unregisters all the current clients.
        /// </summary>
        private static void UnregisterAllClients()
        {
            // We need this array to avoid an InvalidOperationException in the following foreach loop.
            List<IFeedClient> tmpClientList = new List<IFeedClient>();

            lock (_clients)
            {
                foreach (IFeedClient client in _clients)
                {
                    tmpClientList.Add(client);
                }
            }

            // UnregisterClient takes the client lock itself for each client, so this loop runs on
            // the copy outside the lock.
            foreach (IFeedClient client in tmpClientList)
            {
                UnregisterClient(client);
            }
        }

        /// <summary>
        /// Creates a new SymbolList object based on the current streaming version.
        /// </summary>
        /// <returns>A new, empty SymbolList object.</returns>
        static internal ISymbolList CreateSymbolList()
        {
            // A version beginning with "3" gives a SymbolListEx; any other version, including an
            // empty one, gives a SymbolList.
            if (String.IsNullOrEmpty(_streamingVersion) ||
                !_streamingVersion.StartsWith("3"))                
            {
                ISymbolList symbols = new SymbolList();
                return symbols;
            }
            return new SymbolListEx();
        }

        /// <summary>
        /// Runs when a registered client's symbols change. A client whose list is empty and whose
        /// filter is default needs nothing more and is unregistered first, so it drops out of the
        /// merge. After the merged list is pushed, the connection closes if AutoClose is on and no
        /// clients remain. The client lock is released before Close, which takes _lock and later
        /// locks the client list again.
        /// </summary>
        static private void client_SymbolsChanged(object sender, EventArgs e)
        {
            if (sender is IFeedClient)
            {
                IFeedClient client = (IFeedClient)sender;
                if (client.SymbolList.IsEmpty && client.Filter == default(Filter))
                {
                    UnregisterClient(client);
                }

                UpdateSymbolsEx();
                bool doClose = false;
                lock (_clients)
                {
                    if (_autoClose && _clients.Count == 0) doClose = true;
                }
                if (doClose) Close();
            }
        }

        /// <summary>
        /// Under version 3 the union is rebuilt from every client's current list instead of being
        /// read from _symbols; other versions return the stored merged text.
        /// </summary>
        static string AllSymbols
        {
            get
            {
                string symbols = "";
                if (!String.IsNullOrEmpty(_streamingVersion) &&
                    _streamingVersion.StartsWith("3"))
                {
                    SymbolListEx symEx = new SymbolListEx();
                    lock (_clients)
	                {
                        foreach (IFeedClient client in _clients)
                        {
                            symEx.AddSymbols(client.SymbolList.Symbols);
                        }
                    }
                    symEx.HasChanged = false;
                    symbols = symEx.Symbols;
                }
                else
                {
                    symbols = _symbols.Symbols;
                }
                return symbols;
            }
        }

        /// <summary>
        /// Under version 3, merges every client's symbols and applies the result to the stored
        /// list. ApplyNewList returns the text for the connector, and nothing is sent when that
        /// text is empty. If symbols remain, pending setting changes are copied into the connector
        /// first; if none remain, the connector's symbols are cleared and it disconnects. Other
        /// versions use UpdateSymbols.
        /// </summary>
        static private void UpdateSymbolsEx()
        {
            if (!String.IsNullOrEmpty(_streamingVersion) &&
                _streamingVersion.StartsWith("3"))
            {
                SymbolListEx combinedSymbols = new SymbolListEx();
                lock(_clients)
                {
                    foreach(IFeedClient client in _clients)
                    {
                        combinedSymbols.AddSymbols(client.SymbolList.Symbols);
                    }
                }
                // The first call creates the stored list according to the current version.
                if (null == _symbols)
                    _symbols = CreateSymbolList();
                else 
                    _symbols.HasChanged = false;
                string newSymbols = _symbols.ApplyNewList(combinedSymbols, false);
                _symbols.HasChanged = false;
                if (!String.IsNullOrEmpty(newSymbols))
                {
                    if (!_symbols.IsEmpty)
                    {
                        // Settings are copied into the connector only while Changed is set, so
                        // edits to Server, Port and the rest take effect at the next symbol
                        // update; reading Server here may fetch user info.
                        if (Changed)
                        {
                            _connector.Server = Connection.Server;
                            _connector.SecondaryServer = Connection.SecondaryServer;
                            _connector.Username = Connection.Username;
                            _connector.Password = Connection.Password;
                            _connector.Port = Connection.Port;
                            _connector.DataTimeout = Connection.DataTimeout;
                            _connector.ConnectionMode = Connection.Mode;
                            Changed = false;
                        }

                        _expectedDisconnection = false;
                        _connector.Symbols = newSymbols;
                    }
                    else
                    {
                        if (TraceInfo) Trace.TraceInformation("No symbols in list: connection closing...");
                        _connector.Symbols = "";
                        _connector.Disconnect();
                    }
                }
            }
            else
            {
                UpdateSymbols();
            }
        }

        /// <summary>
        /// Used for streaming versions other than 3. It acts only when the merged symbol text
        /// differs from the stored text, then replaces the stored list with the merged one. A
        /// non-empty text is sent to the connector after any changed settings are copied; an empty
        /// text disconnects.
        /// </summary>
        static private void UpdateSymbols()
        {
            velroria.SymbolList combinedSymbols = new velroria.SymbolList();
            lock (_clients) // going to update the symbol list - no one else allowed.
            {
                foreach (IFeedClient client in _clients) // combine all client symbols
                {
                    combinedSymbols.AddSymbols(client.SymbolList.Symbols);
                }
            }

            {
                string cmp1 = combinedSymbols.Symbols;
                if (null == _symbols)
                    _symbols = CreateSymbolList();
                if (cmp1 != _symbols.Symbols)
                {
                    _symbols = combinedSymbols;
                
                    if (cmp1.Length > 0) // if any symbols
                    {
                        if (Changed)
                        {
                            _connector.Server = Connection.Server;
                            _connector.Username = Connection.Username;
                            _connector.Password = Connection.Password;
                            _connector.Port = Connection.Port;
                            _connector.DataTimeout = Connection.DataTimeout;
                            _connector.ConnectionMode = Connection.Mode;
                            Changed = false;
                        }

                        _connector.Symbols = cmp1;
                    }
                    else // no symbols
                    {
                        if (TraceInfo) Trace.TraceInformation("No symbols in list: connection closing...");
                        _connector.Disconnect();
                    }
                    
                }
            }
        }


        static IEnumerable<IFeedClient> ClientListCopy
        {
            get 
            {
                // Copy the client list so that events can be delivered without holding
                // the lock, allowing clients to register or unregister while events are
                // being processed.

                List<IFeedClient> clientListCopy = new List<IFeedClient>();
                lock (_clients)
                {
                    if (_clients != null)
                    {
                        for (int i = 0; i < _clients.Count; i++)
                        {
                            clientListCopy.Add(_clients[i]);
                        }
                    }
                }
                return clientListCopy;
            }
        }

        /// <summary>
        /// The local reference time is taken before clients are notified, so time spent in their
        /// handlers is not counted as feed delay. Raw-filter clients are skipped and see timestamps
        /// only in the raw stream.
        /// </summary>
        static void EventNewTimestamp(DateTime timestamp)
        {
            DateTime reference = DateTime.Now;

            foreach (IFeedClient client in ClientListCopy)
            {
                if (Filter.Raw != client.Filter)
                {
                    client.EventNewTimestamp(timestamp);
                }
            }
            ProcessTimestamp(timestamp, reference);
        }

        /// <summary>
        /// Does nothing unless tracing is on and the timestamp threshold is positive. The delay is
        /// the whole seconds from the feed timestamp to local time, truncated toward zero. The
        /// first delay after startup or a disconnect is logged as a baseline, and later ones are
        /// logged only when they move by at least the threshold. Example: with threshold 5 and
        /// baseline 3, a delay of 9 changes by 6, is logged as increased and becomes the baseline;
        /// a later delay of 6 changes by 3 and is not traced.
        /// </summary>
        static void ProcessTimestamp(DateTime timestamp, DateTime reference)
        {
            // Timestamp info
            TimeSpan tsDelay;
            int delay;
            int stddev;
            if (TraceEnabled && _timestampThreshold > 0)
            {
                delay = (Int32)reference.Subtract(timestamp).TotalSeconds;
                if (Int32.MinValue == _currentDelay)
                {
                    _currentDelay = delay;
                    Trace.TraceInformation(
                        "First timestamp {0} @ {1}: delay = {2} sec., queue size = {3}",
                        timestamp.ToString(), reference.ToString(), _currentDelay, _currentQueueSize);
                }
                else
                {
                    stddev = delay - _currentDelay;
                    if (Math.Abs(stddev) >= _timestampThreshold)
                    {
                        _currentDelay = delay;
                        Trace.TraceInformation(
                            "Timestamp delay {0} to {1} sec. (timestamp = {2}, local = {3}, queue size = {4}",
                            (stddev < 0) ? ("decreased") : ("increased"), delay,
                            timestamp.ToString("HH:mm:ss"), reference.ToString("HH:mm:ss"), _currentQueueSize);
                    }
                }

                // The first timestamp only seeds the sequence check. Exactly one second ahead
                // advances silently, equal is traced as a duplicate, more than a second ahead is
                // traced as a gap and then advances, and earlier is traced as out of sequence and
                // does not advance. Example: last 10:00:00 and new 10:00:03 logs a gap and makes
                // 10:00:03 the last. A difference between 0 and 1 second matches no branch and
                // changes nothing.
                if (DateTime.MinValue == _lastTimestamp)
                {
                    _lastTimestamp = timestamp;
                }
                else
                {
                    if (TraceEnabled)
                    {
                        tsDelay = timestamp.Subtract(_lastTimestamp);
                        if (1.0 == tsDelay.TotalSeconds)
                        {
                            // increment timestamp, resume normal processing
                            _lastTimestamp = timestamp;
                        }
                        else if (0.0 == tsDelay.TotalSeconds)
                        {
                            // Duplicate timestamp
                            Trace.TraceInformation("Duplicate timestamp: {0}", 
                                timestamp.ToString("HH:mm:ss"));
                        }
                        else if (tsDelay.TotalSeconds > 1.0)
                        {
                            // Missing timestamps
                            Trace.TraceInformation(
                                "Missing timestamp(s): previous = {0}, current = {1}",
                                _lastTimestamp.ToString("HH:mm:ss"), timestamp.ToString("HH:mm:ss"));
                            _lastTimestamp = timestamp;
                        }
                        else if (tsDelay.TotalSeconds < 0.0)
                        {
                            // Timestamp out of sequence
                            Trace.TraceInformation(
                                "Timestamp out of sequence: previous = {0}, current = {1}",
                                _lastTimestamp.ToString("HH:mm:ss"), timestamp.ToString("HH:mm:ss"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raw-filter clients are skipped; every other client receives the message's stream.
        /// </summary>
        static void EventNewEODMessage(MessageEOD message)
        {
            if (message != null)
            {
                foreach (IFeedClient client in ClientListCopy)
                {
                    if (Filter.Raw != client.Filter)
                    {
                        client.EventNewEODMessage(message.Stream);
                    }
                }
            }
        }

        /// <summary>
        /// Each raw message goes only to Raw-filter clients. It is then traced as ASCII when a
        /// message trace filter is set and the buffer holds at least two bytes.
        /// </summary>
        static void EventNewMessage(Stream message)
        {
            foreach (IFeedClient client in ClientListCopy)
            {
                 if (Filter.Raw == client.Filter)
                   client.EventNewMessage(message);
            }
            
            if (TraceEnabled && !String.IsNullOrEmpty(_messageTraceFilter) &&
                (null != message.Buffer)  && (message.Buffer.Length > 1))
            {
                bool output = false;
                // The byte at index 1 is the code compared against the filters.
                char code = (char)message.Buffer[1];

                // A one-character filter of '*' or equal to the code traces the message. Otherwise
                // each longer filter must match the code with its first character; if that
                // character is a digit, its second character must also equal the byte at index 7,
                // which needs more than 7 bytes. Example: filter "3A" traces only messages whose
                // byte 1 is '3' and byte 7 is 'A'.
                if (_messageTraceFilters.IndexOfAny(new char[] { '*', code } ) > -1)
                    output = true;
                else if (_messageTraceRecordFilters.Count > 0)
                {
                    foreach(string filter in _messageTraceRecordFilters)
                    {
                        if (filter[0] == message.Buffer[1])
                        {
                            if ((Char.IsNumber(filter[0])) &&
                                (message.Buffer.Length > 7) && 
                                filter[1] == message.Buffer[7])
                            {
                                output = true;
                            }
                            else if (!Char.IsNumber(filter[0]))
                                output = true;
                        }
                        if (output) break;
                    }
                }
                if (output)
                {
                    Trace.TraceInformation("{0}", UTF8Encoding.ASCII.GetString(message.Buffer));
                }
            }
        }


        /// <summary>
        /// Unfiltered clients receive every quote, default-filter clients receive only quotes for
        /// symbols they contain, and clients with any other filter, such as Raw, receive none.
        /// </summary>
        static void EventNewQuote(Quote quote)
        {
            foreach (IFeedClient client in ClientListCopy)
            {
                if (Filter.Unfiltered == client.Filter ||
                   (default(Filter) == client.Filter && client.ContainsSymbol(quote.Symbol)))
                {
                    client.EventNewQuote(quote);
                }
            }
        }

        /// <summary>
        /// Same selection rule as EventNewQuote, applied to book quotes.
        /// </summary>
        static void EventNewBookQuote(BookQuote bookQuote)
        {
            foreach (IFeedClient client in ClientListCopy)
            {
                if (Filter.Unfiltered == client.Filter ||
                    (default(Filter) == client.Filter && client.ContainsSymbol(bookQuote.Symbol)))
                {
                    client.EventNewBookQuote(bookQuote);
                }
            }
        }

        /// <summary>
        /// Same selection rule as EventNewQuote, applied to OHLC quotes.
        /// </summary>
        static void EventNewOHLCQuote(OHLCQuote ohlcQuote)
        {
            foreach (IFeedClient client in ClientListCopy)
            {
                if (Filter.Unfiltered == client.Filter ||
                    (default(Filter) == client.Filter && client.ContainsSymbol(ohlcQuote.Symbol)))
                {
                    client.EventNewOHLCQuote(ohlcQuote);
                }
            }
        }

        /// <summary>
        /// Errors go to every registered client whatever its filter.
        /// </summary>
        static void EventError(Error error, string description)
        {
            foreach (IFeedClient client in ClientListCopy)
            {
                client.EventError(error, description);
            }
        }

        /// <summary>
        /// Null data is traced and dropped instead of being queued.
        /// </summary>
        static void OnReceive(object sender, Net.ReceiveEventArgs e)
        {
            if (e.Data != null)
            {
                PostMessage(e.Data);
            }
            else
            {
                if (TraceErrors) Trace.TraceError("Connection received empty message from connector.");
            }
        }

        /// <summary>
        /// The enqueue and the signal happen under one lock, pairing with the reset in
        /// ServiceMessageQueue.
        /// </summary>
        static void PostMessage(Stream data)
        {
            lock (_messages)
            {
                _messages.Enqueue(data);
                _messageEvent.Set();
            }
        }

        /// <summary>
        /// Body of the message thread. WaitAny returns the lowest-indexed signaled handle, so
        /// recovery messages are handled before live ones, and the exit handle is seen only once
        /// both queue handles are reset. Each wake handles one message; a queue's handle stays set
        /// while items remain, so the loop keeps going until both queues are empty.
        /// </summary>
        static void ServiceEvents()
        {
            bool terminate = false;
            WaitHandle[] events = new WaitHandle[] { _recoveryMessageEvent, _messageEvent, _exitEvent };
            int i;

            while (!terminate)
            {
                i = WaitHandle.WaitAny(events);
                if (_messageEvent == events[i])
                {
                    ServiceMessageQueue();
                }
                else if (_exitEvent == events[i])
                {
                    terminate = true;
                }
                else if (_recoveryMessageEvent == events[i])
                {
                    ServiceRecoveryQueue();
                }
            }
        }

        /// <summary>
        /// Takes at most one message under the lock and updates the counters and stats there.
        /// Parsing and delivery happen after the lock is released, so the connector can keep
        /// posting meanwhile.
        /// </summary>
        static void ServiceMessageQueue()
        {
            Stream newMessage = null;
            DateTime reference = DateTime.Now;
            TimeSpan ts, tsDelta;

            lock (_messages)
            {
                // Sampled before the dequeue, so the count includes the message being taken.
                _currentQueueSize = _messages.Count;
                if (_messages.Count > 0)
                {
                    newMessage = _messages.Dequeue();
                    
                    _messageCounter++;
                    _messageRate++;
                    // Stats are checked at most once per change of the wall-clock second. A line
                    // is traced only when tracing is on, the queue exceeds the threshold, an
                    // interval is set and that many seconds have passed since the last line. The
                    // rate is the messages since then divided by whole elapsed seconds: 600
                    // messages over 6.4 seconds gives 600 / 6 = 100. When no line is traced, the
                    // count keeps growing.
                    if (reference.Second != _lastUpdate.Second)
                    {
                        ts = reference - _startTime;
                        tsDelta = reference - _lastUpdate;
                        if (TraceEnabled && _currentQueueSize > _queueThreshold && _statsInterval != 0)
                        {
                            if (tsDelta.TotalSeconds >= (_statsInterval - 0.0))
                            {
                                _messageRate /= (Int64)tsDelta.TotalSeconds;
                                Trace.TraceInformation(
            "Stats: messages/sec={0}, total messages={1}, queue size={2}, elapsed={3}, quotes={4}, books={5}",
                                    _messageRate, _messageCounter, _currentQueueSize,
                                    ts.ToString(), _processor.Quotes.Count, _processor.BookQuotes.Count);
                                _lastUpdate = reference;
                                _messageRate = 0;
                            }
                        }
                    }
                }
                else
                {
                    // Reset only when the queue is found empty under the lock, so the thread waits
                    // until PostMessage signals again.
                    _messageEvent.Reset();
                    newMessage = null;
                }
            }

            if (newMessage != null)
            {
                // Deliver raw message to anyone on line
                EventNewMessage(newMessage);
                             
                try
                {
                    // With processing on, each parsed message goes to the processor, and EOD
                    // messages are also handed to clients. A message that fails to parse is traced
                    // as a warning with its ASCII text and then skipped, after it has already gone
                    // to raw clients.
                    if (_feedProcessorEnabled) // Standard processing...
                    {
                        // Process message and deliver results
                        Message message = MessageParser.ParseMessage(newMessage);
                        if (message != null)
                        {
                            _processor.ProcessMessage(message);
                        }
                        
                        if (message is MessageEOD)
                        {
                            EventNewEODMessage(message as MessageEOD);
                        }
                    }
                    else // Feed processor diabled (just get timestamps)
                    {
                        // With processing off, only messages whose byte at index 1 is '#' are
                        // parsed, and only the timestamp messages among them feed delay tracing;
                        // clients receive nothing beyond the raw delivery above.
                        if (newMessage.Buffer.Length > 1 && newMessage.Buffer[1] == (byte)'#')
                        {
                            Message message = MessageParser.ParseMessage(newMessage);
                            if (message != null && message is MessageTimestamp)
                            {
                                ProcessTimestamp((message as MessageTimestamp).Timestamp, reference);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (TraceWarnings) 
                        Trace.TraceWarning("Error parsing message: {0}\nSource: {1}",
                            ex.Message, UTF8Encoding.ASCII.GetString(newMessage.Buffer));
                }
            }
        }

        /// <summary>
        /// Handles one message per wake, like the live queue; recovery messages go straight to the
        /// same processor as live data, and failures are traced with the message text when it is
        /// available.
        /// </summary>
        static void ServiceRecoveryQueue()
        {
            Message recoveryMessage = null;

            lock (_recoveryMessages)
            {
                if (_recoveryMessages.Count > 0)
                {
                    recoveryMessage = _recoveryMessages.Dequeue();
                }
                else
                {
                    _recoveryMessageEvent.Reset();
                    recoveryMessage = null;
                }
            }

            try
            {
                if (recoveryMessage != null)
                {
                    _processor.ProcessMessage(recoveryMessage);
                }
            }
            catch (Exception ex)
            {
                if (TraceErrors)
                    Trace.TraceError("Error processing recovery message: {0}\nSource: {1}",
                        ex.Message, (recoveryMessage != null && 
                        recoveryMessage.Stream != null && 
                        recoveryMessage.Stream.Buffer != null)
                        ? UTF8Encoding.ASCII.GetString(recoveryMessage.Stream.Buffer) : "NULL");
            }

        }
 
        #region Properties

        /// <summary>
        /// Resets every fetched value, including the stream servers that the Server getter and
        /// recovery fall back on.
        /// </summary>
        static void ClearUserInfo()
        {
            _userInfoXml = "";
            _userStatus = "";
            _userCredentials = "";
            _userService = "";
            _userExchanges = "";
            _userMaxSymbols = 0;
            _userPrimaryStreamServer = "";
            _userSecondaryStreamServer = "";
            _userRecoveryStreamServer = "";
            _userPrimaryHistoricalServer = "";
            _userSecondaryHistoricalServer = "";
            _userLegacyPrimaryHistoricalServer = "";
            _userLegacySecondaryHistoricalServer = "";
        }

        /// <summary>
        /// Fetches the account's settings as XML over HTTP, with the escaped user name and password
        /// as query parameters, and stores the login, service, exchange and server values. Cached
        /// values are cleared first, so they stay empty after any failure. Missing credentials
        /// throw before the request; every later failure is wrapped in an exception that names the
        /// user.
        /// </summary>
        static public void RefreshUserInfo()
        {
            ClearUserInfo();

            if (String.IsNullOrEmpty(_username))
                throw new Exception("Error retrieving user settings: a user name is required.");
            if (String.IsNullOrEmpty(_password))
                throw new Exception("Error retrieving user settings: a password is required.");

            try
            {
                string url = "http://www.feed-settings.example/getusersettings.php?username=" +
                    Uri.EscapeDataString(_username) + "&password=" + Uri.EscapeDataString(_password);
                XmlDocument xmlDoc = new XmlDocument();               
                // With no resolver set, external DTDs and entities referenced by the response are
                // not resolved.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(url);

                // The root element is looked up in lowercase and then in uppercase; if neither is
                // found, nothing is stored and no error is raised.
                XmlNode nodeUserSettings = xmlDoc.SelectSingleNode("//usersettings");
                if (nodeUserSettings == null)
                    nodeUserSettings = xmlDoc.SelectSingleNode("//USERSETTINGS");

                if (nodeUserSettings != null)
                {
                    // store xml
                    _userInfoXml = nodeUserSettings.OuterXml;

                    // store settings
                    XmlElement e;
                    int i;
                    foreach (XmlNode node in nodeUserSettings.ChildNodes)
                    {
                        e = (XmlElement)node;
                        // Element names are compared case-insensitively, and unknown elements are
                        // ignored.
                        switch (e.Name.ToLower())
                        {
                            case "login":
                                _userStatus = e.GetAttribute("status");
                                _userCredentials = e.GetAttribute("credentials");
                                foreach (XmlNode child in e.ChildNodes)
                                {
                                    if (child.Name.ToLower() == "service")
                                    {
                                        _userService = ((XmlElement)child).GetAttribute("id");
                                        i = 0;
                                        // A missing or non-numeric maxsymbols attribute gives 0.
                                        _userMaxSymbols = Int32.TryParse(((XmlElement)child).GetAttribute("maxsymbols"), out i) ? i : 0;
                                    }
                                    else if (child.Name.ToLower() == "exchanges")
                                    {
                                        _userExchanges = ((XmlElement)child).GetAttribute("ids");
                                    }
                                }
                                break;
                            case "servers":
                                foreach (XmlNode child in e.ChildNodes)
                                {
                                    if (child.Name.ToLower() == "server")
                                    {
                                        XmlElement se = (XmlElement)child;
                                        // The type attribute must match exactly: "stream" fills
                                        // the primary, secondary and recovery stream servers,
                                        // "historical" fills the legacy historical servers, and
                                        // "historicalv2" fills the current ones. GetAttribute
                                        // returns an empty string for an absent attribute, so
                                        // missing addresses stay empty.
                                        switch (se.GetAttribute("type"))
                                        {
                                            case "stream":
                                                _userPrimaryStreamServer = se.GetAttribute("primary");
                                                _userSecondaryStreamServer = se.GetAttribute("secondary");
                                                _userRecoveryStreamServer = se.GetAttribute("recovery");
                                                break;
                                            case "historical":
                                                _userLegacyPrimaryHistoricalServer = se.GetAttribute("primary");
                                                _userLegacySecondaryHistoricalServer = se.GetAttribute("secondary");
                                                break;
                                            case "historicalv2":
                                                _userPrimaryHistoricalServer = se.GetAttribute("primary");
                                                _userSecondaryHistoricalServer = se.GetAttribute("secondary");
                                                break;
                                        }

                                    }
                                }
                                break;
                        }
                    }                  
                }                
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving user settings for user '" + _username + "'.", ex);
            }
        }


        /// <summary>
        /// A non-empty value becomes the recovery list and marks recovery as pending until the next
        /// Connected status in a listener mode; an empty or null value cancels it. Failures from
        /// the list are wrapped in a new exception.
        /// </summary>
        static void SetRecoverySymbols(string value)
        {
            try
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _recoverySymbols = new SymbolList();
                    _recoverySymbols.Symbols = value;
                    _recoveryPending = true;
                }
                else
                {
                    _recoverySymbols = null;
                    _recoveryPending = false;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error setting symbol list: invalid value", e);
            }
        }

        /// <summary>
        /// Clears the pending flag before the thread starts, so another Connected status arriving
        /// meanwhile cannot start a second run. The recovery connection is built on the new thread,
        /// so the status handler does not wait for it.
        /// </summary>
        static void AsyncSymbolRecovery()
        {
            _recoveryPending = false;
            Thread thread = new Thread(StartSymbolRecovery);
            thread.Start();
            _recoveryThread = thread;
        }

        /// <summary>
        /// Needs the recovery server address and both credentials, and calls RefreshUserInfo first
        /// when the address is missing. It then creates a recovery client for that address, wires
        /// its status and data events and gives it the recovery symbols; without enough information
        /// it only traces. Any exception, including a failed user info fetch, is traced and not
        /// rethrown.
        /// </summary>
        static void StartSymbolRecovery()
        {
            try
            {
                _recoveryPending = false;
                _recoveryComplete = false;
                if (String.IsNullOrEmpty(_userRecoveryStreamServer))
                {
                    if (!String.IsNullOrEmpty(_username) && !String.IsNullOrEmpty(_password))
                        RefreshUserInfo();
                    else
                        if (TraceErrors) Trace.TraceError("Error starting symbol recovery: username and password required");
                }

                if (!String.IsNullOrEmpty(_userRecoveryStreamServer) && 
                    !String.IsNullOrEmpty(_username) && 
                    !String.IsNullOrEmpty(_password))
                {
                    Net.Connector connector = new Net.RecoveryClient(_userRecoveryStreamServer);
                    connector.StatusChange += recoveryConnector_StatusChange;
                    connector.Receive += recoveryConnector_Receive;
                    connector.Symbols = _recoverySymbols.Symbols;
                    _recoveryConnector = connector;
                }
                else
                {
                    if (TraceErrors) Trace.TraceError("Symbol recovery canceled: not enough information to establish connection");
                }
            }
            catch (Exception e)
            {
                if (TraceErrors) Trace.TraceError("Unexpected error starting symbol recovery: {0}", e.Message);
            }
        }

        /// <summary>
        /// Marks the message as recovery data and queues it under the same lock the servicing side
        /// uses, then signals the message thread.
        /// </summary>
        static void PostRecoveryMessage(Message message)
        {
            lock (_recoveryMessages)
            {
                ((MessageRefresh)message).Recovery = true;
                _recoveryMessages.Enqueue(message);
                _recoveryMessageEvent.Set();
            }
        }

        /// <summary>
        /// Refresh messages from the recovery stream are queued for the processor, and a timestamp
        /// message ends recovery by setting the completion flag and disconnecting. Any other parsed
        /// message is ignored, and parse failures are traced with the message text.
        /// </summary>
        static void recoveryConnector_Receive(object sender, velroria.Net.ReceiveEventArgs e)
        {
            try
            {
                if (TraceInfo) Trace.TraceInformation("Recovery message received - Source: {0}",
                    (e.Data != null) ? (UTF8Encoding.ASCII.GetString(e.Data.Buffer)) : ("NULL"));

                Message message = MessageParser.ParseMessage(e.Data);
                if (message is MessageRefresh2)
                {
                    PostRecoveryMessage(message);
                }
                else if (message is MessageTimestamp)
                {
                    // The flag is set before Disconnect, so the Disconnected status that follows
                    // releases the handlers.
                    _recoveryComplete = true;
                    _recoveryConnector.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (TraceErrors) Trace.TraceError("Error processing recovery message: {0}\n- Source: {1}",
                    ex.Message, (e.Data != null) ? (UTF8Encoding.ASCII.GetString(e.Data.Buffer)) : ("NULL"));
            }
        }

        /// <summary>
        /// Only a disconnect after completion detaches the handlers and clears the recovery
        /// connector; an earlier disconnect leaves them attached.
        /// </summary>
        static void recoveryConnector_StatusChange(object sender, velroria.Net.StatusChangeEventArgs e)
        {
            if (Status.Disconnected == e.NewStatus)
            {
                if (_recoveryComplete) // otherwise, expected re-connect follows
                {
                    _recoveryConnector.StatusChange -= recoveryConnector_StatusChange;
                    _recoveryConnector.Receive -= recoveryConnector_Receive;
                    _recoveryConnector = null;
                }

            }
        }

        #endregion

        /// <summary>
        /// Internal class used to support the IConnectionProperties interface.
        /// </summary>
        internal class ConnectionProperties : Connection.IConnectionProperties
        {
            /// <summary>
            /// Forwards to GetProperty and SetProperty, so lookups ignore case and failures surface
            /// as their exceptions.
            /// </summary>
            public object this[string property]
            {
                get { return Connection.GetProperty(property); }
                set { Connection.SetProperty(property, value); }
            }

            /// <summary>
            /// Lowercase names for listing the settings; a new array is built on each read, so
            /// changes a caller makes to it do not carry over.
            /// </summary>
            public string[] Names
            {
                get
                {
                    return new string[] 
                    {
                        "traceenabled",
                        "traceerrors",
                        "tracewarnings",
                        "traceinfo",
                        "tracedebug",
                        "messagetracefilter",
                        "queuethreshold",
                        "timestampthreshold",
                        "timestampcorrectionenabled", 
                        "timestampdelayenabled", 
                        "userinfoxml",
                        "userstatus",
                        "usercredentials",
                        "userservicelevel",
                        "usermaxsymbols",
                        "userexchanges",
                        "primarystreamserver",
                        "secondarystreamserver",
                        "recoverystreamserver",
                        "primaryhistoricalserver",
                        "secondaryhistoricalserver",
                        "recoverysymbols",
                        "multicast",
                        "feedprocessorenabled",
                        "streamingversion"
                    };
                }
            }
        }

    } // Connection class

} // velroria namespace
