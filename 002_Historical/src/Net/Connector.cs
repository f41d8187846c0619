/*
 * Maintains a TCP streaming connection that logs in, subscribes to a symbol list and raises each
 * later block of received bytes as a Receive event. Connector holds the status, symbol list,
 * lockout flag and a one-shot data timer, and reports every status change through StatusChange.
 * TcpClient drives the socket. Connect starts an asynchronous connect, and OnConnect starts a
 * receive loop. In that loop the first reply triggers the login line, a reply containing
 * Successful login triggers the listen line, and later data is forwarded after version and lockout
 * notices are filtered out. Each received block restarts the data timer, and its expiry while
 * connected forces a reconnect. Failures retry after a random delay and switch to the secondary
 * server when one is set.
 */
namespace velroria.Net
{
	using System;
	using System.Text;
	using System.Diagnostics;
	using System.Threading;
	using System.Net.Sockets;
	using System.Timers;

	using velroria.Parser;

	/// <summary>
	/// Keeps the state that every connector shares: the status, the symbols, the lockout flag and
	/// the data timeout in seconds. It also raises the two events.
	/// </summary>
	internal abstract class Connector
	{
		public delegate void ReceiveEventHandler(object sender, ReceiveEventArgs e);
		public delegate void StatusChangeEventHandler(object sender, StatusChangeEventArgs e);

		protected Status _status;
		protected string _symbols = "";
		protected uint _dataTimeout;
		protected System.Timers.Timer _dataTimer;
		protected bool _lockout;

		public event StatusChangeEventHandler StatusChange;
		public event ReceiveEventHandler Receive;

		protected Connector()
		{
		}

		public abstract void Connect();
		public abstract void Disconnect();

		protected virtual void SetStatus(Status status)
		{
			// Only a real change raises StatusChange, with the old and new values. The field is
			// set before the event fires, so a handler that reads Status already sees the new
			// value.
			if(_status != status)
			{
				Status previous = _status;
				_status = status;
				OnStatusChange(new StatusChangeEventArgs(previous, status));
			}
		}

		public virtual Status Status
		{
			get { return _status; }
		}

		public virtual string Symbols
		{
			get { return _symbols; }
			set { _symbols = value; }
		}

		public virtual bool ClientLockout
		{
			get { return _lockout; }
		}

		public virtual uint DataTimeout
		{
			get { return _dataTimeout; }
			set { _dataTimeout = value; }
		}

		protected virtual void OnStatusChange(StatusChangeEventArgs e)
		{
			if(StatusChange != null)
			{
				StatusChange(this, e);
			}
		}

		protected virtual void OnReceive(ReceiveEventArgs e)
		{
			if(Receive != null)
			{
				Receive(this, e);
			}
		}

		/// <summary>
		/// Empty here, so a subclass that does not override it ignores timer expiry.
		/// </summary>
		protected virtual void OnDataTimeout(object sender, ElapsedEventArgs e)
		{
		}

		protected virtual void InitializeDataTimer()
		{
			_dataTimer = new System.Timers.Timer();
			// With AutoReset false the timer fires once per start, so it must be started again
			// after each receive to keep watching the stream.
			_dataTimer.AutoReset = false;
			_dataTimer.Elapsed += new ElapsedEventHandler(OnDataTimeout);
		}

		protected virtual void StartDataTimer()
		{
			StartDataTimer(_dataTimeout);
		}

		protected virtual void StartDataTimer(uint timeout)
		{
			// Stopping first restarts the countdown instead of letting an earlier start run on.
			// The timeout is in seconds: 45 gives an Interval of 45000 ms, and 0 leaves the timer
			// stopped so no timeout occurs.
			_dataTimer.Stop();

			if(timeout > 0)
			{
				_dataTimer.Interval = (double)(timeout * 1000);
				_dataTimer.Start();
			}
		}

		protected virtual void StopDataTimer()
		{
			_dataTimer.Stop();
		}
	}

	internal class TcpClient : Connector
	{
		protected string _server;
		protected string _username = "";
		protected string _password = "";
		protected ushort _port;
		/// <summary>
		/// The current socket client. Connect replaces it each time, and sets it to null when
		/// starting the connect throws.
		/// </summary>
		protected System.Net.Sockets.TcpClient _client;
		/// <summary>
		/// _connecting is true from a successful connect until the first reply arrives, and
		/// _loggingin is true until a login reply arrives. OnReceive uses these flags to step
		/// through the handshake.
		/// </summary>
		protected bool _connecting;
		protected bool _loggingin;
		/// <summary>
		/// Set after login when the login reply did not contain the word version, so that the next
		/// data block is scanned for a version line to strip.
		/// </summary>
		protected bool _expectingVersion;
		// connection retries
		protected int _reconnectFixedDelay = 1;
		protected int _reconnectRandomDelay = 9;
	
		// upstream timeout (seconds). timeout 0 means never timeout
		protected uint _defaultDataTimeout = 45;

		/// <summary>
		/// After more than _retriesPerServer failures on one server, SelectRetryServer flips
		/// _currentServer between 0 (primary) and 1 (secondary).
		/// </summary>
		protected int _retriesPerServer = 1;
		protected int _currentServerRetries;
		protected int _currentServer;
		protected string _secondaryServer;
 
		// constructors
		public TcpClient(string server)
		{
			_port = 7500;
			_server = server;
			_dataTimeout = _defaultDataTimeout;
			InitializeDataTimer();
		}

		public TcpClient(string server, ushort port)
		{
			// A port of 0 falls back to the default 7500.
			_port = port == 0 ? (ushort)7500 : port;
			_server = server;
			_dataTimeout = _defaultDataTimeout;
			InitializeDataTimer();
		}

		public TcpClient(string server, ushort port, string secondaryServer)
		{
			_port = port == 0 ? (ushort)7500 : port;
			_server = server;
			_secondaryServer = secondaryServer;
			_dataTimeout = _defaultDataTimeout;
			InitializeDataTimer();
		}

		protected string CurrentServer
		{
			get 
			{
				// The secondary is used only when the index is nonzero and a secondary name
				// exists; every other case uses the primary.
				return _currentServer > 0 && !string.IsNullOrEmpty(_secondaryServer) ? 
				_secondaryServer : _server;
			}
		}

		public override string Symbols 
		{ 
			set 
			{ 
				SetSymbols(value); 
			}
			get
			{
				return base.Symbols;
			}
		}

		protected void SetSymbols(string symbols)
		{
			// Setting the same list does nothing. A new list is sent at once on a live connection,
			// starts a connection when idle, and during Retrying is only stored, because the
			// pending reconnect sends it after login.
			if(symbols != _symbols)
			{
				_symbols = symbols;

				if(velroria.Net.Status.Connected == _status)
				{
					SendSymbolString(); 
				}
				else if(velroria.Net.Status.Retrying != _status)
				{
					Connect();
				}
			}
		}

		protected void SendLoginString()
		{
			if(_client != null)
			{
				string streamingVersion = Connection.StreamingVersion;
				// The ASCII line has the form login user:password version=..., ended by a newline.
				// The traced copy masks the password.
				string streamLoginString = "login " + _username + ":" + _password + " version=" + streamingVersion + "\n";
				byte[] loginBytes = System.Text.Encoding.ASCII.GetBytes(streamLoginString);
				_client.Client.Send(loginBytes);

				if(Connection.TraceInfo)
				{
					Trace.TraceInformation("Data sent: {0}", "login " + _username + ":***** version=" + streamingVersion + "\n");
				}
			}
		}

		protected void SendSymbolString()
		{
			if(_client != null)
			{
				// The symbol string is sent as it stands after stream listen, so its separators
				// are whatever the caller put in Symbols.
				string streamListenString = "stream listen " + _symbols + "\n";
		 
				byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(streamListenString);
		 
				_client.Client.Send(sendBytes);
		 
				if(Connection.TraceInfo)
				{
					Trace.TraceInformation("Data sent: {0}", System.Text.Encoding.ASCII.GetString(sendBytes));
				}
			}
		}
 
		// connect()
		public override void Connect()
		{
			// disconnect if needed
			if(Status.Disconnected != _status && Status.Retrying != _status) 
			{ 
				// Any state other than Disconnected or Retrying is torn down first. If Disconnect
				// ends in Error, the check below fails and no new connect starts.
				Disconnect(); 
			}
	
			if(Status.Disconnected == _status || Status.Retrying == _status)
			{
				// Clears any lockout and reloads the credentials, so changes to
				// Connection.Username and Password take effect on each reconnect.
				_lockout = false;
				_username = Connection.Username;
				_password = Connection.Password;
	
				try
				{
					// disconnected or connection lost; reconnect
					SetStatus(Status.Connecting);
					
					if(Connection.TraceInfo)
					{
						Trace.TraceInformation("TCP client connecting to server '{0}' on port {1}...", CurrentServer, _port);
					}

					System.Net.Sockets.TcpClient tc = new System.Net.Sockets.TcpClient();
				
					_client = tc;
					
					// The client itself is the async state, so OnConnect finishes the same
					// instance. The call returns before the connection exists, and the result
					// arrives on another thread.
					tc.BeginConnect(CurrentServer, _port, new AsyncCallback(OnConnect), tc);
				}
				catch(Exception e)
				{
					_client = null;
					SetStatus(Status.Disconnected);
					
					if(Connection.TraceErrors)
					{
						Trace.TraceError("Error connecting TCP Client to {0} on port {1}: {2}", CurrentServer, _port.ToString(), e.Message);
					}
				}
			}
		}

		// disconnect()
		public override void Disconnect()
		{
			if(Status.Disconnected != _status)
			{
				// Stops the timer so that no expiry follows a disconnect.
				StopDataTimer();
	
				SetStatus(Status.Disconnecting);

				if(_client != null)
				{
					try
					{
						// The status goes through Disconnecting to Disconnected, or to Error if
						// Close throws. With no client it goes straight to Disconnected.
						_client.Close();
						SetStatus(Status.Disconnected);
					}
					catch(Exception e)
					{
						SetStatus(Status.Error);
					
						if(Connection.TraceErrors)
						{
						   Trace.TraceError("Error closing TCP Client connection: {0}", e.Message);
						}
					}
				}
				else
				{
					SetStatus(Status.Disconnected);
				}
			}
		}

		// data timeout override
		protected override void OnDataTimeout(object sender, ElapsedEventArgs e)
		{
			// no data received timeout; reconnect
			if(Status.Connected == _status)
			{
				if(Connection.TraceInfo)     
				{
					Trace.TraceInformation("TCP Client data timeout: reconnecting to server...");
				}

				// Closes the connection, then marks Retrying so Connect skips its own Disconnect.
				// It then connects again without the random delay.
				Disconnect();
				SetStatus(Status.Retrying);
				Connect();
			}
		}
		
		protected void OnConnect(IAsyncResult ar)
		{
			System.Net.Sockets.TcpClient tc = null;

			try
			{
	 			tc = (System.Net.Sockets.TcpClient)ar.AsyncState;

				// The handshake flags are reset on every connect outcome, so a new session starts
				// from the first reply.
				_connecting = false;
				_loggingin = false;
				_expectingVersion = false;

				if(tc != null)
				{
					// EndConnect throws when the connect failed, which lands in the catch below
					// where a retry is chosen.
					tc.EndConnect(ar);

					if(tc.Connected)
					{
						// reset retries
						_currentServerRetries = 0;
					
						SetStatus(Status.Connected);
						// Marks the first received block as the server greeting, which is answered
						// with the login line.
						_connecting = true;
	
						// The first receive uses a 1500-byte buffer; later receives in OnReceive
						// use 32768 bytes.
						SocketState ss = new SocketState(tc.Client, 1500); // mtu 1500

						StartDataTimer();

						tc.Client.BeginReceive(ss.Buffer, 0, ss.BufferSize, SocketFlags.None, new AsyncCallback(OnReceive), ss);
					}
					else
					{
						// hung around for awhile to get connected; retry if still wants connection
						if(Connection.TraceErrors)
						{
							Trace.TraceError("Error connecting TCP client to server {0} on port {1}. Retrying...", CurrentServer, _port);
						}
                        SetStatus(Status.Retrying);
                        Connect();
					}
				}
				else
				{
					SetStatus(Status.Error);
				}
			}
			catch(Exception e)
			{
               // Captured before SetStatus(Error) overwrites the status, because only a failure
               // during Connecting leads to a retry.
               bool trying = Status.Connecting == this.Status;				
				if(Connection.TraceErrors)
				{
					Trace.TraceError("Error connecting TCP client to server {0} on port {1}: {2}", CurrentServer, _port, e.Message);
				}

				SetStatus(Status.Error);

				if(tc != null)
				{
					tc.Close();
				}
  
				if(trying)
				{ 
					// Passing through Disconnected and then Retrying raises both events. The
					// status is then read again because handlers run between the steps.
					SetStatus(Status.Disconnected);
               	 	SetStatus(Status.Retrying);

					if(Status.Retrying == this.Status)
					{
						// SelectRetryServer may sleep for ReconnectDelay on this callback thread
						// before Connect runs.
						SelectRetryServer();
						Connect(); 
					}
				}
			}
		}

		protected void SelectRetryServer()
		{
			// Example with _retriesPerServer at 1 and a secondary set. The first failure makes the
			// count 1, sleeps and retries the same server. The second makes it 2, switches server,
			// resets the count and retries without sleeping.
			_currentServerRetries++;
			if(_currentServerRetries > _retriesPerServer && !string.IsNullOrEmpty(_secondaryServer))
			{
				_currentServerRetries = 0;
				_currentServer = _currentServer > 0 ? 0 : 1;

				if(Connection.TraceErrors)
				{
					Trace.TraceError("TCP client server retries exceeded - switching to {0} server on port {1}...", CurrentServer, _port);
				}
			}
			else
			{
				if(string.IsNullOrEmpty(_secondaryServer))
				{
					// Without a secondary, the primary is reselected on every retry.
					_currentServer = 0;
				}
			
				System.Threading.Thread.Sleep(ReconnectDelay);
			}
		}

		protected int ReconnectDelay
		{
			get
			{
				Random r = new Random();
				// One fixed second plus a random part below nine seconds, which gives 1000 to 9999
				// ms with the defaults.
				return (_reconnectFixedDelay*1000) + r.Next(_reconnectRandomDelay*1000);
			}
		}

		protected void OnReceive(IAsyncResult ar)
		{
			try
			{
				SocketState ss = (SocketState)ar.AsyncState;
				
				if(ss != null)
				{			
					// Completions that arrive after Disconnect has started are ignored: the
					// handshake flags are cleared and no further receive is posted.
					if(Status.Disconnected != _status && Status.Disconnecting != _status)
					{
						// Zero bytes means the peer closed the connection, which is handled by the
						// retry branch further down.
						int bytes = ss.Socket.EndReceive(ar);

						if(bytes > 0)
						{
							// Any data restarts the timeout, including handshake replies.
							StartDataTimer();

							byte[] rcvdBytes = ss.DettachBuffer();
							Socket s = ss.Socket;
						
							if(bytes > 0 && rcvdBytes != null)
							{
								if(_connecting)
								{
									string stringResponse = System.Text.Encoding.ASCII.GetString(rcvdBytes, 0, bytes);
									if(Connection.TraceInfo)
									{
										Trace.TraceInformation("Server response: {0}", stringResponse);
									}
									_connecting = false;
									_loggingin = true;
									SendLoginString();
								}
								else if(_loggingin)
								{
									string stringResponse = System.Text.Encoding.ASCII.GetString(rcvdBytes, 0, bytes);
									if(Connection.TraceInfo)
									{
										Trace.TraceInformation("Server response: {0}", stringResponse);
									}

									// Only the text Successful login counts as success. Any other
									// reply in this state is treated as rejected credentials.
									if(stringResponse.Contains("Successful login"))
	                                {
	                                    _loggingin = false;

										// If the login reply already mentions version, no version
										// line is expected in later data.
										_expectingVersion = !stringResponse.ToLower().Contains("version");

										SendSymbolString();
									}
									else
									{
										// incorrect login/ password
										if(Connection.TraceErrors)
										{
											Trace.TraceError("TCP Client: access denied by server. Retrying...");
										}

										SetStatus(Status.Error);

										// The status is checked again after the Error event, so a
										// handler that changes it prevents the retry.
										if(Status.Error == _status)
										{	
											Disconnect(); 
											SetStatus(Status.Retrying);
											System.Threading.Thread.Sleep(ReconnectDelay);
											Connect();
										}
										else 
										{
											Disconnect();
										}
									}
								}
								else
								{
									// strip version if coming up
									bool suppress = false;
									
									if(_expectingVersion)
									{
										// Only the first 200 bytes are searched for the last
										// occurrence of version, ignoring case.
										string sversion = System.Text.Encoding.ASCII.GetString(rcvdBytes, 0, bytes > 200 ? 200 : bytes);
										int vindex = sversion.LastIndexOf("version", System.StringComparison.InvariantCultureIgnoreCase);
										
										if (vindex >= 0)
										{
											int nindex = sversion.IndexOf('\n', vindex + "version".Length);
											_expectingVersion = false;
											
											// Data after the version line is moved to the start of
											// the buffer. Example: 30 bytes with the newline at
											// index 20 copy bytes 21 to 29 down and leave bytes at
											// 9. When the newline is the last byte, the block is
											// only the version line and is not forwarded.
											if (nindex < bytes - 1)
											{
												sversion = sversion.Substring(0, nindex +1);
												System.Array.Copy(rcvdBytes, nindex+1, rcvdBytes, 0, bytes - (nindex+1));
												bytes -= nindex +1;
											}
											else
											{
												suppress = true;
											}

											if(Connection.TraceInfo)
											{
												Trace.TraceInformation("Server response: {0}", sversion);	
											}
										}
									}
									else if(bytes < 12)
									{
										// Blocks under 12 bytes are checked for a CLockout notice.
										// Setting _lockout then keeps the zero-byte branch from
										// reconnecting.
										string sresponse = System.Text.Encoding.ASCII.GetString(rcvdBytes, 0, bytes);
										
										if(sresponse.Contains("CLockout"))
										{
											if(Connection.TraceErrors)
											{
												Trace.TraceError("Server disconnecting due to another client using the same account");
											}
											_lockout = true;
											SetStatus(Status.Error);
											Disconnect();
											suppress = true;
										}	
									}
									else if('C' == rcvdBytes[0] && bytes < 50)
									{
										string sresponse = System.Text.Encoding.ASCII.GetString(rcvdBytes, 0, bytes);
										if(sresponse.StartsWith("CIP Lockout"))
										{
											// Takes the text after the 11-character CIP Lockout
											// prefix and one more character as the other
											// connection's address.
											string ip = sresponse.Substring(12).Trim();
											if(Connection.TraceErrors)
											{
												Trace.TraceError("Server disconnecting due to another connection ({0}) using the same account", ip);
											}
											_lockout = true;
											SetStatus(Status.Error);
											Disconnect();
											suppress = true;
										}

									}

									if(!suppress)
									{
										OnReceive(new ReceiveEventArgs(new Stream(rcvdBytes, (ushort)bytes)));
									}
								}
							}
					
							if(s != null)
							{
								// Posts the next receive with a 32768-byte state, which continues
								// the loop for as long as data keeps arriving.
								ss = new SocketState(s, 32768);
								s.BeginReceive(ss.Buffer, 0, ss.BufferSize, SocketFlags.None, new AsyncCallback(OnReceive), ss);
							}
						}
						// handle retries , except if lockout
						else if(!_lockout)		
						{
							if(Connection.TraceInfo)
							{
								Trace.TraceInformation("TCP Client: remote host disconnected. Retrying...");
							}

							// The old client is closed, and the status goes through Disconnected
							// to Retrying, so the Connect below starts a fresh client.
							if(_client != null)
							{
								_client.Close();
							}
						
							SetStatus(Status.Disconnected);
							SetStatus(Status.Retrying);
							System.Threading.Thread.Sleep(ReconnectDelay);
							Connect();
						}
					}
					else
					{
						_connecting = false;
						_loggingin = false;
					}
				}					
			}
			catch(ObjectDisposedException)
			{
			}
			catch(SocketException se)
			{
				if(Connection.TraceErrors)
				{
					Trace.TraceError("TCP Client socket exception: {0}", se.Message);
				}

				// Reconnects only if the error hit a connected or connecting session. A reset
				// first forces Disconnected, so the Disconnect below does nothing and Retrying
				// follows directly.
				bool trying = Status.Connected == this.Status || Status.Connecting == this.Status;

				if((int)SocketError.ConnectionReset == se.ErrorCode)
				{
					// w32 forcible disconnection
					SetStatus(Status.Disconnected);

					if(_client != null)
					{
						_client.Close();
					}
				}

				if(trying)
				{
					Disconnect();
                	SetStatus(Status.Retrying);
                	System.Threading.Thread.Sleep(ReconnectDelay);
                	Connect();
				}
			}
			catch(Exception ge)
			{
				// Other errors are only traced, and no new receive is posted here, so reading
				// stops.
				if(Connection.TraceErrors)
				{
					Trace.TraceError("Error receiving data in TCP Client: {0}", ge.Message);
				}
			}
		}
	}
}
