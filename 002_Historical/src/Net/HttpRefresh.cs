/*
 * Polls an HTTP quote endpoint and forwards raw response bytes as receive events. Connect, or a
 * symbol change, calls ExecuteQuery, which builds the URL with credentials and symbols and starts
 * an async request. OnQueryCallback marks the feed Connected on the first response and starts
 * reading in 1024-byte chunks. OnReadCallback raises OnReceive for each chunk, and at end of
 * stream closes the response and starts the timer, whose handler issues the next query while
 * connected. HttpState carries the request, response, stream, buffer and cancel flag between
 * callbacks and is also the lock object shared with CancelQuery.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using velroria.Parser;

namespace velroria.Net
{
    /// <summary>Provides functionality for a client-side HTTP refresh data feed Connection</summary>
    internal class HttpRefresh : Connector
    {
        #region Protected Data Members

        protected string _server;
        protected ushort _port;
        protected string _username = "";
        protected string _password = "";
        protected HttpState _state;
        protected System.Timers.Timer _timer;

        #endregion

        #region Construction/Destruction

        /// <summary>Initializes a new instance of the HttpRefresh class for the given server and accepts default port value</summary>
        /// <param name="server">Server</param>
        public HttpRefresh(string server)
        {
            _port = 80;
            _server = server;
            InitializeTimer();
        }

        /// <summary>Initializes a new instance of the HttpRefresh class for the given server and port</summary>
        /// <param name="server">Server</param>
        /// <param name="port">Port</param>
        public HttpRefresh(string server, ushort port)
        {
            // A port of 0 is treated as the default, 80.
            _port = (port != 0) ? port : (ushort)80;
            _server = server;
            InitializeTimer();
        }

        /// <summary>Initializes the Timer</summary>
        protected void InitializeTimer()
        {
            if (_timer == null)
            {
                // Interval is 4000 ms. With AutoReset on, once started the timer keeps firing
                // every 4 seconds until Disconnect stops it. Later Start calls while it is running
                // have no further effect.
                _timer = new System.Timers.Timer(4000);
                _timer.AutoReset = true;
                _timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
            }
        }

        #endregion

        #region Event Handlers

        protected void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Ticks that arrive while the feed is not Connected do nothing, so polling pauses
                // after a disconnect or error without stopping the timer.
                if (Status.Connected == _status)
                    ExecuteQuery();
            }
            catch (Exception e2)
            {
                if (velroria.Connection.TraceErrors)
                    System.Diagnostics.Trace.TraceError("Error in HttpRefresh Timer Elapsed event: {0}", e2.Message);
                
            }
        }

        #endregion

        #region Public Properties

        /// <summary>Symbols (comma delimited)</summary>
        /// <value></value>
        public override string Symbols
        {
            get
            {
                return base.Symbols;
            }
            set
            {
                SetSymbols(value);
            }
        }
        /// <summary>
        /// Does nothing if the string is unchanged. When connected, it aborts any in-flight request
        /// and starts a new query at once. In any other status, including Connecting or Error, it
        /// calls Connect.
        /// </summary>
        protected void SetSymbols(string symbols)
        {
            if (symbols != _symbols)
            {
                _symbols = symbols;
                if (Status.Connected == _status)
                {
                    // Cancel failures are swallowed so the replacement query still runs.
                    try { CancelQuery(); }
                    catch { }
                    ExecuteQuery();
                }
                else
                    Connect();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>Connect to data feed</summary>
        public override void Connect()
        {
            // update status
            SetStatus(Status.Connecting);

            // debug
            if (Connection.TraceInfo)
                System.Diagnostics.Trace.TraceInformation("HTTP Refresh client connecting to server '{0}'...", _server);

            // construct and execute the query
            ExecuteQuery();
        }

        // disconnect
        public override void Disconnect()
        {
            // Does nothing when already disconnected. Setting Disconnecting first makes in-flight
            // callbacks, which check for Connected, stop doing work.
            if (Status.Disconnected != _status)
            {
                // update status
                SetStatus(Status.Disconnecting);

                try
                {
                    // cancel the http request
                    CancelQuery();

                    // stop the timer if any
                    if (_timer != null)
                        _timer.Stop();
                }
                catch (Exception e)
                {
                    // Errors while cancelling are only traced; the status still ends as
                    // Disconnected.
                    if (velroria.Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError("Error disconnecting HttpRefresh: {0}", e.Message);
                }

                // update status
                SetStatus(Status.Disconnected);

                // null out the state
                _state = null;
            }
        }

        /// <summary>Cancel</summary>
        protected void CancelQuery()
        {
            // Takes the same lock as OnReadCallback. Cancel is set before Abort, so the error path
            // in OnQueryCallback does not flag an Error, and a pending read completion skips its
            // work.
            if (_state != null)
            {
                try
                {
                    lock (_state)
                    {
                        if (_state.Request != null)
                        {
                            _state.Cancel = true;
                            _state.Request.Abort();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (velroria.Connection.TraceErrors)
                        System.Diagnostics.Trace.TraceError("Error canceling HttpStream: {0}", e.Message);
                }
            }
        }

        /// <summary>Start HTTP query</summary>
        protected void ExecuteQuery()
        {
            // update username and password
            _username = Connection.Username;
            _password = Connection.Password;

            // get the request and response
            string url = "http://" + _server + (80 == _port || _server.Contains(":") ? "" : ":" + _port) + "/stream/apquote.jsx?username=" +
                Uri.EscapeDataString(_username) + "&password=" + Uri.EscapeDataString(_password) + "&version=2&symbols=" + Uri.EscapeDataString(_symbols);

            // create request
            _state = new HttpState((HttpWebRequest)WebRequest.Create(url));

            // object on response
            lock (_state)
            {
                // get response async
                _state.Request.BeginGetResponse(OnQueryCallback, _state);
            }
        }

        /// <summary>On async query response</summary>
        protected void OnQueryCallback(IAsyncResult ar)
        {
            // The first successful callback promotes Connecting to Connected. The status is then
            // checked again, because a Disconnect racing this callback may have changed it.
            try
            {
                // change status if first response
                if (Status.Connecting == _status)
                    SetStatus(Status.Connected);

                // check connected status again in case shutting down
                if (Status.Connected == _status)
                {
                    // get state
                    HttpState state = (HttpState)ar.AsyncState;

                    // complete response
                    state.Response = (HttpWebResponse)state.Request.EndGetResponse(ar);

                    // get stream
                    state.Stream = state.Response.GetResponseStream();

                    // allocate buffer
                    state.Buffer = new byte[1024];

                    // start read
                    state.Stream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnReadCallback, state);
                }
            }
            catch (Exception e)
            {
                if (velroria.Connection.TraceErrors)
                    System.Diagnostics.Trace.TraceError("Error getting response from web query to server {0}: {1}", _server, e.Message);
                // An aborted request makes EndGetResponse throw. The Cancel flag keeps that
                // expected failure from being reported as an Error status.
                if (!((HttpState)ar.AsyncState).Cancel)
                    SetStatus(Status.Error);
            }
        }

        /// <summary>Read callback</summary>
        protected void OnReadCallback(IAsyncResult ar)
        {
            // Each completed read either forwards data and queues the next read on the same
            // buffer, or ends the cycle.
            try
            {
                // check connected status again in case shutting down
                if (Status.Connected == _status)
                {
                    // get state
                    HttpState state = (HttpState)ar.AsyncState;

                    // lock state
                    lock (state)
                    {
                        // see if aborting
                        if (!state.Cancel)
                        {
                            // complete read
                            int read = state.Stream.EndRead(ar);

                            // Only the bytes actually read are forwarded. The ushort cast fits
                            // because the buffer is 1024 bytes. A read of 0 marks the end of the
                            // response stream.
                            if (read > 0)
                            {
                                // notify
                                OnReceive(new ReceiveEventArgs(new velroria.Parser.Stream(state.Buffer, (ushort)read)));
    
                                // continue read
                                state.Stream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnReadCallback, state);
                            }
                            else
                            {
                                // Closing the response releases the connection before the timer
                                // schedules the next poll.
                                state.Response.Close();

                                // start next query after timer
                                if (_timer != null)
                                    _timer.Start();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Read errors are only traced; the status is left unchanged.
                if (velroria.Connection.TraceErrors)
                    System.Diagnostics.Trace.TraceError("Error getting response from web query to server {0}: {1}", _server, e.Message);
            }
        }
        #endregion
    }

    /// <summary>HTTP State</summary>
    internal class HttpState
    {
        #region Construction/Destruction

        /// <summary>HTTP State</summary>
        public HttpState(HttpWebRequest request)
        {
            // A new HttpState is created for every query, so each request's callbacks see only
            // their own response, stream and buffer.
            Request = request;
        }

        #endregion

        #region Public Data Members

        public HttpWebRequest Request;
        public HttpWebResponse Response;
        public System.IO.Stream Stream;
        public byte[] Buffer;
        /// <summary>
        /// Set under the state lock by CancelQuery and checked by both callbacks to tell an abort
        /// apart from a real failure.
        /// </summary>
        public bool Cancel;

        #endregion
    }
}
