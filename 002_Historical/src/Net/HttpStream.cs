using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Timers;

namespace velroria.Net
{
	/// <summary>
	/// Provide an implementation of the HTTP streaming DDF protocol
	/// </summary>
	internal class HttpStream : Connector
	{
		/// <summary>
		/// Construct a HTTP connection, object can be reused
		/// </summary>
		/// <param name="server">
		/// A string that specifies the server uto connect to (DNS or IP address)
		/// </param>
		public HttpStream(string server)
		{
			_port = 80;
			_server = server;
			// If no data arrives within this timeout, OnDataTimeout reconnects a connected stream.
			_dataTimeout = 30;
			InitializeDataTimer();
		}
		
		/// <summary>
		/// Construct a HTTP connection, can be reused
		/// </summary>
		/// <param name="server">
		/// A string that specifies the server uto connect to (DNS or IP address)
		/// </param>
		/// <param name="port">
		/// An unsigned integer that specifies the port number for the server
		/// </param>
		public HttpStream(string server, ushort port)
		{
			// A port of zero falls back to 80, as in the single-argument constructor.
			if (port == 0) port = 80;
			_port = port;
			_server = server;
			_dataTimeout = 30;
			InitializeDataTimer();
		}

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

		protected void SetSymbols(string symbols)
		{
			if (symbols != _symbols)
			{
				_symbols = symbols;

				if (Status.Connected == _status)
				{
					try	//	ignore errors when attempting to cancel an existing request
					{
                        CancelQuery();
                    }
                    catch
                    {}

					ExecuteQuery();
				}
				else
				{
                    //  if symbols changed, but we are currently disconnected the connection must have been closed unexpectedly
                    //  start connecting again
				    Connect();
				}
			}
		}

		/// <summary>
		/// Connect to server, allows class object to be reused by calling Disconnect() and
		/// returning connection state back into "connect-ready" state
		/// </summary>
		/// <remarks>
		/// This method is asynchronous and will return immediately
		/// If Symbols are not set (empty string), this method will fail
		/// </remarks>
        public override void Connect()
		{
			// Any live request is torn down first, so only one stream is ever read. This also lets
			// OnDataTimeout use Connect as a reconnect.
			if (Status.Disconnected != _status) Disconnect();
			SetStatus(Status.Connecting);
			if (Connection.TraceInfo) Trace.TraceInformation("HTTP Stream client connecting to server '{0}'...", _server);
			ExecuteQuery();
		}
		
		/// <summary>
		/// Closes the connection
		/// </summary>
		/// <remarks>
		/// This closes network connections.  This object can then be reused to allow
		/// this embedded DDF plus client to reconnect with the data server without
		/// having to destroy/create classes (as long as setting are unchanged)
		/// </remarks>
		public override void Disconnect()
		{
			if (Status.Disconnected != _status)
			{
				// The timer is stopped before the status changes, so a timeout cannot start a
				// Connect partway through teardown.
				StopDataTimer();
				SetStatus(Status.Disconnecting);
				
				try
				{
					CancelQuery();
				}
				catch (Exception ex)
				{
                    if (Connection.TraceErrors) Trace.TraceError("Error disconnecting HttpStream: {0}", ex.Message);
				}

				SetStatus(Status.Disconnected);
				_state = null;
			}
		}

		protected void CancelQuery()
		{
            if (null != _state)
			{
                try
                {
                    // Stopped here as well because SetSymbols cancels without going through
                    // Disconnect.
                    StopDataTimer();
                    lock (_state)
                    {
                        if (null != _state.Request)
                        {
                            _state.Cancel = true;
                            _state.Request.Abort();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Connection.TraceErrors) Trace.TraceError("Error canceling HttpStream: {0}", ex.Message);
                }
			}
		}

		protected void ExecuteQuery()
		{
		    _username = Connection.Username;
		    _password = Connection.Password;
            var query = "http://" + _server + (80 == _port || _server.Contains(":") ? "" : ":" + _port) + "/stream/apstream.jsx?username=" +
                        Uri.EscapeDataString(_username) + "&password=" + Uri.EscapeDataString(_password) + "&version=2&symbols=" + Uri.EscapeDataString(_symbols);
		    _state = new HttpState((HttpWebRequest)WebRequest.Create(query));
			lock (_state)
			{
				// Started before the request is sent, so a server that never answers is also
				// covered by the timeout.
				StartDataTimer();
				_state.Request.BeginGetResponse(OnQueryCallback, _state);
			}
		}
		
		protected void OnQueryCallback(IAsyncResult ar)
		{
			try
			{
			    if (Status.Connecting == _status) SetStatus(Status.Connected);
			    if (Status.Connected == _status)
			    {
			        // The timer restarts on every sign of progress: here on the response, and
			        // again on each non-empty read.
			        StartDataTimer();
			        var state = (HttpState) ar.AsyncState;
                    state.Response = (HttpWebResponse)state.Request.EndGetResponse(ar);
			        state.Stream = state.Response.GetResponseStream();
			        state.Buffer = new byte[1024];
			        state.Stream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnReadCallback, state);
			    }
			}
			catch (Exception ex)
			{
                if (Connection.TraceErrors) Trace.TraceError("Error getting response from web query to server {0}: {1}", _server, ex.Message);
                if (!((HttpState) ar.AsyncState).Cancel) SetStatus(Status.Error);
			}
		}

        protected void OnReadCallback(IAsyncResult ar)
        {
			try
			{
			    if (Status.Connected == _status)
			    {
			        var state = (HttpState) ar.AsyncState;
                    lock(state)
			        if (!state.Cancel)
			        {
                        var size = state.Stream.EndRead(ar);
                        // A zero-byte read ends the chain without restarting the timer. The data
                        // timeout then reconnects while the status is still Connected.
                        if (size > 0)
                        {
                            StartDataTimer();

                            var disconnected = false;
                            // The lockout notice is recognised only in a chunk shorter than 12
                            // bytes that contains "CLockout". That chunk is not passed to
                            // OnReceive.
                            if ((size < 12) && (Encoding.ASCII.GetString(state.Buffer, 0, size).Contains("CLockout")))
                            {
                                if (Connection.TraceErrors) Trace.TraceError("Server disconnecting due to another client using the same account");
                                _lockout = true;
                                SetStatus(Status.Error);
                                Disconnect();
                                disconnected = true;
                            }

                            if (!disconnected) OnReceive(new ReceiveEventArgs(new velroria.Parser.Stream(state.Buffer, (ushort)size)));
                            state.Stream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnReadCallback, state);
                        }
			        }
			    }
			}
			catch (Exception ex)
			{
                if (Connection.TraceErrors) Trace.TraceError("Error getting response from web query to server {0}: {1}", _server, ex.Message);
			}
        }
        
		protected override void OnDataTimeout(object sender, ElapsedEventArgs e)
		{
			// Only a Connected stream is reconnected; while Connecting or after Disconnect the
			// tick does nothing.
			if (Status.Connected == _status) Connect();
		}

        protected string _server;
        protected ushort _port;
        protected HttpState _state;
        protected string _username = "";
        protected string _password = "";
	}
}
