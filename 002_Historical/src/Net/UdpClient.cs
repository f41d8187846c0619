using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;

namespace velroria.Net
{
	/// <summary>
	/// UDP client connector
	/// </summary>
	/// <remarks>
	/// Extends the <see cref="Connector"/> class.
	/// Handles connections and communications with a UDP server
	/// </remarks>
	internal class UdpClient : Connector
	{
		#region Constructors

		/// <summary>
		/// Create a UDP Client connection using the default port
		/// </summary>
		/// <param name="server">IP address of server to connect with</param>
		public UdpClient(string server)
		{
			_port = 7600;
			_server = server;

			_dataTimeout = 30;

			InitializeDataTimer();
		}

		/// <summary>
		/// Create a UDP Client connection using the specified port
		/// </summary>
		/// <param name="server">IP address of server to connect with</param>
		/// <param name="port">Port on server to connect with</param>
		public UdpClient(string server, ushort port)
		{
			// A port of zero falls back to the default 7600, as in the one-argument constructor.
			_port = (port != 0) ? port : (ushort)7600;
			_server = server;

			_dataTimeout = 30;

			InitializeDataTimer();
		}

		#endregion

		#region Member variables

		/// <summary>Any IP address for server</summary>
		protected string _server;

		/// <summary>Listening port of server</summary>
		protected ushort _port;

		/// <summary>UDP Client</summary>
		protected System.Net.Sockets.UdpClient _client;

		/// <summary>Username</summary>
		protected string _username = "";

		/// <summary>Password</summary>
		protected string _password = "";

		#endregion

		#region Overriden properties

		/// <summary>
		/// Access to the list of requested symbols
		/// </summary>
		/// <remarks>
		/// This property may be set at any time. If a connection is already 
		/// established then the connection will be updated. Leading and trailing white 
		/// space will be removed from the string when assigned. Symbols are searched for 
		/// case sensitivity so be sure to pass in upper case symbol names with the 
		/// correct punctuation.
		/// <para>
		/// The string should conform to the following rules:		<br></br>
		/// - Each symbol is separate by a period (.).				<br></br>
		/// - Each symbol may contain multiple symbol codes.		<br></br>
		/// - Multiple symbol codes must be enclosed in underscores.<br></br>
		/// </para>
		/// <para>
		/// Some examples:			<br></br>
		/// "F.US.BPM6_MP.UC"		<br></br>
		/// "F.US.BPM6_MP.UC._C.M"	<br></br>
		/// "F.US.BPM6_MP.UC._C._L._F.G"<br></br>
		/// </para>
		/// </remarks>
		public override string Symbols
		{
			get { return base.Symbols; }
			set { SetSymbols(value); }
		}

		#endregion

		#region Overriden methods

		/// <summary>
		/// Encapsulated base to sets the value of the symbols property
		/// </summary>
		/// <param name="symbols">List of tokenized symbols</param>
		protected void SetSymbols(string symbols)
		{
			// Assigning the same string again does nothing, so there is no resend or reconnect.
			if (symbols != _symbols)
			{
				_symbols = symbols;

				// An empty list disconnects. When not connected, Connect sends the list itself
				// once the socket is up.
				if (0 < _symbols.Length)
				{
					//if new client, connect and send symbol string
					//see OnConnect handler for determining how string is sent
					if (Status.Connected == _status)
                        SendSymbolString();
					else
						Connect();
				}
				//else zero length string, disconnect
				else
					Disconnect();
			}
		}

        /// <summary>
        /// The subscription datagram is username:password:2:G followed by the symbols. Nothing is
        /// sent while _client is null, and the trace shows the password as an asterisk.
        /// </summary>
        protected void SendSymbolString()
        {
            if (null != _client)
            {
                //build message string and convert to bytes
                string s = _username + ":" + _password + ":2:G" + _symbols;
                byte[] data = Encoding.ASCII.GetBytes(s);

                //send it
                _client.Send(data, data.Length);

                if (Connection.TraceInfo)
                    Trace.TraceInformation("Data sent: {0}", _username + ":*:2:G" + _symbols);
            }
        }

		/// <summary>
		/// Make UDP client connection to server
		/// </summary>
		public override void Connect()
		{
			if (Status.Disconnected != _status)
				Disconnect();

			// This is checked again because Disconnect ends in Error if the goodbye send fails,
			// and then no new connection is attempted.
			if (Status.Disconnected == _status)
			{
                // Each attempt clears an earlier lockout and picks up the current credentials.
                _lockout = false;
				_username = Connection.Username;
				_password = Connection.Password;

				System.Net.Sockets.UdpClient client = null;
				try
				{
					SetStatus(Status.Connecting);

					if (Connection.TraceInfo)
						Trace.TraceInformation("UDP client connecting to server '{0}' on port {1}...", _server, _port);

					client = new System.Net.Sockets.UdpClient();
					client.Connect(_server, _port);

					// Status and _client must both be set before SendSymbolString, which sends
					// nothing while _client is null.
					SetStatus(Status.Connected);

					//set class member
					_client = client;

					//send any symbol string we have
					SendSymbolString();

					// The timer starts before the first receive, so a silent server still triggers
					// a reconnect.
					StartDataTimer();

					//start receiving
					client.BeginReceive(OnReceive, client);
				}
				catch (Exception e)
				{
					// The status goes back to Disconnected rather than Error, so a later Connect
					// or symbol change can try again.
					if (null != client)
						client.Close();
					_client = null;
					//set status back to disconnected instead of error
					SetStatus(Status.Disconnected);

					if (Connection.TraceErrors)
						Trace.TraceError("Error connecting UDP Client to {0} on port {1}: {2}", _server, _port.ToString(), e.Message);
				}
			}
		}

		/// <summary>
		/// Terminate UDP client connection to server
		/// </summary>
		public override void Disconnect()
		{
			if (Status.Disconnected != _status)
			{
				// Stopping the timer first keeps OnDataTimeout from reconnecting during teardown.
				SetStatus(Status.Disconnecting);
				StopDataTimer();

				if (null != _client)
				{
					// The unsubscribe datagram is username:password:G. A send or close failure
					// leaves the status at Error.
					try
					{
						//assemble and send disconnect string
						string s = _username + ":" + _password + ":G";
						byte[] bytes = Encoding.ASCII.GetBytes(s);
						_client.Send(bytes, bytes.Length);

						if (Connection.TraceInfo)
							Trace.TraceInformation("Data sent: {0}", _username + ":*:G");

						//close connection
						_client.Close();

						SetStatus(Status.Disconnected);
					}
					catch (Exception e)
					{
						_client.Close();
						_client = null;
						SetStatus(Status.Error);

						if (Connection.TraceErrors)
							Trace.TraceError("Error closing UDP Client connection: {0}", e.Message);
					}
				}
				else
					SetStatus(Status.Disconnected);
			}
		}

		/// <summary>
		/// Asynchronous data receive callback
		/// </summary>
		/// <param name="ar"></param>
		protected void OnReceive(IAsyncResult ar)
		{
			// ObjectDisposedException occurs when the socket is closed while a receive is pending
			// and is ignored. Other errors are only traced and end the receive cycle.
			try
			{
				//convert state object to udpclient
				System.Net.Sockets.UdpClient client = (System.Net.Sockets.UdpClient)ar.AsyncState;

				if (null != client && null != client.Client)
				{
					// Every arriving datagram restarts the data timeout.
					StartDataTimer();

					//retrieve the data
					IPEndPoint point = null;
					byte[] bytes = client.EndReceive(ar, ref point);
					if (null != bytes)
					{
						bool shortmsg = false;

						// A datagram under 12 bytes containing CLockout means the account is in
						// use elsewhere, and it is not passed to the parser.
						if (bytes.Length < 12 && Encoding.ASCII.GetString(bytes, 0, bytes.Length).Contains("CLockout"))
						{
							if (Connection.TraceErrors)
								Trace.TraceError("Server disconnecting due to another client using the same account");

							// The flag stays set until the next Connect clears it. Disconnect
							// still tears down because Error is not Disconnected.
							_lockout = true;

							// Ensure status reflects a locked out account
							SetStatus(Status.Error);

							// Do an orderly disconnect
                            Disconnect();

							shortmsg = true;
						}

						if (!shortmsg)
							OnReceive(new ReceiveEventArgs(new velroria.Parser.Stream(bytes)));
					}

					//start another read cycle if not in disconnected state
					if (Status.Connected == _status)
						client.BeginReceive(OnReceive, client);
				}
			}
			catch (ObjectDisposedException) { }
			catch (Exception e)
			{
				if (Connection.TraceErrors)
					Trace.TraceError("Error receiving data in UDP Client: {0}", e.Message);
			}
		}

		/// <summary>
		/// Data timeout occured, terminate and clean up connection
		/// </summary>
		protected override void OnDataTimeout(object sender, System.Timers.ElapsedEventArgs e)
		{
			//reconnect, disconnect will reset to default mode
			if (Status.Connected == _status)
				Connect();
		}

		#endregion
	}
}
