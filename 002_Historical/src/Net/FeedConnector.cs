using System;

namespace velroria.Net
{
	///<summary>
	/// Generic Feed connection object from which the specialized connection 
	/// objects inherit.
	///</summary> 
	internal class FeedConnector : Net.Connector
	{
		///<summary>
		/// Constructor
		///</summary>
		public FeedConnector()
		{
        }

		#region Protected Members
		protected virtual void BeforeConnect(ref bool cancel) {}
		#endregion

		#region Public Members
		#region Properties

		///<summary>
		/// Data feed login username.
		///</summary>
		public string Username
		{
			get
			{
				return _username;
			}
			set
			{
				if (_username != value)
				{
					_username = value;
					_reconnectPending = true;
				}
			}
		}

		///<summary>
		/// Data feed login password.
		///</summary>
		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				if (_password != value)
				{
					_password = value;
					_reconnectPending = true;
				}
			}
		}

		///<summary>
		/// The IP or DNS address of the data feed's server.
		///</summary>
		public string Server
		{
			get
			{
				return _server;
			}
			set
			{
				if (_server != value)
				{
					_server = value;
					_reconnectPending = true;
				}
			}
		}

		///<summary>
		/// The IP or DNS address of a secondary data feed's server.
		///</summary>
		public string SecondaryServer
		{
			get
			{
				return _secondaryServer;
			}
			set
			{
				if (_secondaryServer != value)
				{
					_secondaryServer = value;
				}
			}
		}

		///<summary>
		/// The port number on the server to connect to.
		///</summary>
		public ushort Port
		{
			get
			{
				return _port;
			}
			set
			{
				if (_port != value)
				{
					_port = value;
					_reconnectPending = true;
				}
			}
		}

		///<summary>
		/// Selects the connection mode from several available options.
		///</summary>
		public ConnectionMode ConnectionMode
		{
			get
			{
				return _connectionMode;
			}
			set
			{
				if (_connectionMode != value)
				{
					_connectionMode = value;
					_reconnectPending = true;
				}
			}
		}

		///<summary>
		/// Indicates whether the client is locked out.
		///</summary>
		public override bool ClientLockout
		{
			get
			{
				return _connector == null ? false : _connector.ClientLockout;
			}
		}

		///<summary>
		/// List of symbols to request from the data feed.
		///</summary>
		public override string Symbols
		{
			get 
			{ 
				return _symbols;
			}
			set 
			{ 
				SetSymbols(value);
			}
        }

        protected void SetSymbols(string symbols)
        {
            if (_symbols != symbols)
            {
                _symbols = symbols;

                if (_symbols.Length > 0)
                {
                    if (!_reconnectPending && Net.Status.Connected == Status)
                    {
                        _connector.Symbols = _symbols;
                    }
                    else
                    {
                        if (_activeMode != ConnectionMode.TCPListener && _activeMode != ConnectionMode.UDPListener)
                        {
                            // Only make a new connection request if the current status was NOT 
                            // initiated by login success
                            if (Net.Status.Retrying == Status)
                                _connector.Symbols = _symbols;
                            else
                                Connect();
                        }
                    }
                }
                // No Symbols so we don't need a feed connection.
                else
                {
                    Disconnect();
                }
            }
        }

		///<summary>
		/// The last status received from the feed.
		///</summary>
		public override Status Status
		{
			get { return _status; }
		}
		#endregion 

		#region Methods
		///<summary>
		/// Initiates a connection to the feed.
		///</summary>
		public override void Connect()
		{
			if (Net.Status.Disconnected != _status)
			{
                Disconnect();
			}

			_reconnectPending = false;
			
			if (Net.Status.Disconnected == _status)
			{
                ConnectionMode connectionMode = Connection.Mode;
				if (connectionMode == ConnectionMode.Default)
				{
					connectionMode = ConnectionMode.TCPClient;
				}

				_fullStream = null;
				_multicast = Connection.Multicast;
				_server = Connection.Server;
				_port = Connection.Port;
				_connectionMode = connectionMode;
                string symbols = "";
                bool cancel = false;
                BeforeConnect(ref cancel);
                if (!cancel)
                {
                    _activeMode = _connectionMode;
                    switch (_activeMode)
                    {
                        case ConnectionMode.UDPClient:
                            _connector = new UdpClient(_server, _port);
                            symbols = _symbols; // send symbols to connect call
                            break;
                        case ConnectionMode.UDPListener:
                            _connector = new UdpListener(_server, _port, _multicast);
                            break;
                        case ConnectionMode.TCPClient:
                            _connector = new TcpClient(_server, _port, _secondaryServer);
                            symbols = _symbols; // send symbols to connect call
                            break;
                        case ConnectionMode.TCPListener:
                            _connector = new TcpListener(_server, _port);
                            break;
                        case ConnectionMode.HTTPRefresh:
                            _connector = new HttpRefresh(_server, _port);
                            symbols = _symbols; // send symbols to connect call
                            break;
                        case ConnectionMode.HTTPStream:
                            _connector = new HttpStream(_server, _port);
                            symbols = _symbols; // send symbols to connect call
                            break;
                        default:
                            _connector = null;
                            throw new InvalidConnectionParametersException("Invalid connection mode.");
                    }

				if (_connector != null)
				{
					_connector.StatusChange +=new StatusChangeEventHandler(_connector_StatusChange);
					_connector.Receive += new ReceiveEventHandler(_connector_Receive);

					// Only set the DataTimeout if it has been changed.  We have tweaked some items
					// from the Connector's constructor that would otherwise get reset.
					if (_dataTimeout != 0)
					{
						_connector.DataTimeout = _dataTimeout;
					}

					if (symbols.Length > 0)
						_connector.Symbols = symbols;
					else
						_connector.Connect();
                    }
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation("Feed connector connection cancelled");
                }
            }
		}

		///<summary>
		/// Terminates the current connection.
		///</summary>
		public override void Disconnect()
		{
			if (Net.Status.Disconnected != _status)
			{
				if (_connector != null)
					_connector.Disconnect();
			}
		}
		#endregion 

		#region Internal Methods
		///<summary>
		/// Event callback for connection objects.
		///</summary>
		protected void _connector_StatusChange(object sender, StatusChangeEventArgs e)
		{
			SetStatus(e.NewStatus);
		}

		///<summary>
		/// Event callback for connection objects.
		///</summary>
		private void _connector_Receive(object sender, ReceiveEventArgs e)
		{
			ProcessIncomingData(e.Data);
		}
		#endregion 

        #region Data Processing
        protected void ProcessIncomingData(Parser.Stream stream)
        {
            lock (_incomingDataLock)
            {
                // Check arg.
                if (stream.Size == 0 || stream.Size > 32768) // max recv size for a udp datagram...
                {
                    _fullStream = null;
                    return;
                }

                // NOTE:
                //
                // Although several of the data connections are connection-oriented (TCP), there are
                // reasons why we need to go through the code that deals with partital packets.
                //
                // 1. There are many examples where the packets get combined before we can receive
                // them.  Once such example is the server pulling a whole bunch of packets from the 
                // database and then sending them all in one burst, knowing that we can handle it.
                //
                // 2. The USB chid programs seem to group packets together.  We suspect this is 
                // because they need some time to initiate the USB send command.  
                //
                // 3. All of the http-based connection types are stream-based.


                if (_fullStream == null)
                {
                    _fullStream = stream;
                    stream = null;
                }
                else
                {
                    _fullStream.Append(stream);
                    stream = null;
                }

                ConnectionMode connMode = _activeMode;
                if (ConnectionMode.UDPListener != connMode &&
                    ConnectionMode.TCPListener != connMode)
                {
                    // If we're not using a protocol with explicit packet boundaries, then
                    // we assume the server has properly formatted the feed and we can rely
                    // on the newlines.
                    // There is a chance to improve this a little by timestamping messages on 
                    // receive and then looking at the 8-bit pre-CLIENTTS message timestamp.
                    // We could do various buffering and cross-checking to refine our answers,
                    // but with millions of messages flying to thousands of clients, it's not
                    // worth the cost.

                    // get pos of first c/r
                    ushort fullStreamNextCrPos = _fullStream.Find((byte)('\n'));
                    while (fullStreamNextCrPos < _fullStream.Size)
                    {
                        // adjust to number of bytes until new line	
                        ushort packetLength = (ushort)(fullStreamNextCrPos - _fullStream.Current);
                        ushort numBytesToShed = (ushort)(packetLength + 1);

                        if (packetLength >= 7 &&
                            _fullStream.Buffer[_fullStream.Current + packetLength - 7] == (byte)('\x14'))
                        {
                            // We found a packet with a CLIENTTS message in it.
                            // 9 more bytes define the full packet, so add them
                            // on board if this is not the last packet in the stream;
                            // otherwise keep the partial packet until the rest arrives.
                            if (packetLength + 2 < _fullStream.RemSize)
                            {
                                packetLength += 2;
                                numBytesToShed += 2;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // if c/r is prior character then adjust
                        for (;
                        packetLength != 0 &&
                        packetLength < _fullStream.RemSize &&
                        _fullStream.Buffer[_fullStream.Current + packetLength - 1] == (byte)('\r');
                        packetLength--
                        ) ;

                        if (packetLength > 0)
                        {
                            // Extract timestamp if it exists
                            DateTime tsClient = DateTime.MinValue;
                            if (packetLength >= 9 &&
                                _fullStream.Buffer[_fullStream.Current + packetLength - 9] == (byte)('\x14'))
                            {
                                tsClient = ExtractTimestamp(_fullStream.Buffer, _fullStream.Current + packetLength - 9);
                                packetLength -= 9;
                            }

                            // copy to message and fire event
                            velroria.Parser.Stream msgStream =
                                new velroria.Parser.Stream(_fullStream.Buffer, _fullStream.Current, packetLength);
                            if (null != msgStream && msgStream.Size > 0)
                            {
                                if (tsClient != DateTime.MinValue)
                                {
                                    msgStream.Timestamp = tsClient;
                                }
                                OnReceive(new ReceiveEventArgs(msgStream));
                            }
                            else
                            {
                                msgStream = null;
                            }

                            // adjust buffer to point to newline past extracted message
                            if (!_fullStream.MoveCurrent(numBytesToShed))
                            {
                                break;
                            }
                            else
                            {
                                fullStreamNextCrPos = _fullStream.Find((byte)('\n'));
                            }
                        }
                        else
                        {
                            if (_fullStream.RemSize == 0)
                            {
                                _fullStream = null;
                                break;
                            }
                            _fullStream.MoveCurrent(1);
                            fullStreamNextCrPos = _fullStream.Find((byte)('\n'));
                        }
                    }
                }

                // check for any partial message that may still exist after loop
                if (_fullStream != null && _fullStream.RemSize > 0)
                {
                    // check to see if the Stream is "padded" otherwise this will 
                    // cause problems with the checks for timestamps (ProcessIncomingData()) 
                    // on the message when running in server mode
                    if (_fullStream.RemSize < _fullStream.Size)
                    {
                        _fullStream = new Parser.Stream(_fullStream.Buffer, _fullStream.Current, _fullStream.RemSize);
                    }

                    // Fire the event for incoming data
                    if (ConnectionMode.UDPClient == connMode)
                    {
                        _fullStream.Current = 0;
                        OnReceive(new ReceiveEventArgs(_fullStream));
                        _fullStream = null;
                    }

                    if (ConnectionMode.TCPListener == connMode ||
                        ConnectionMode.UDPListener == connMode)
                    {
                        int warningTest;

                        // Protocols that use explicit packet boundaries
                        do
                        {
                            ushort packetStart = _fullStream.Find(
                                (byte)Parser.Message.Delimiters.Start /* SOH is at beginning of all packets*/
                                );
                            if (packetStart < _fullStream.Size)
                            {
                                _fullStream.Current = packetStart;
                                ushort eccChar = _fullStream.Find(
                                    (byte)Parser.Message.Delimiters.End /* ECC (End Code for Communications) is at end of all packets */
                                    );
                                bool skip_ecc = (eccChar < _fullStream.Size);
                                // for TCP, make sure we don't find ETX in the ts
                                if (skip_ecc && ConnectionMode.TCPListener == connMode &&
                                    eccChar + 9 >= _fullStream.Size)
                                {
                                    if (eccChar == _fullStream.Size - 1)
                                    {
                                        // invalid - this is the last byte available and we're
                                        // looking for ts to follow...
                                        skip_ecc = false;
                                    }
                                    else if (_fullStream.Buffer[eccChar + 1] == (byte)('\x14'))
                                    {
                                        // evidently ETX in the ts
                                        skip_ecc = false;
                                    }
                                    else
                                    {
                                        skip_ecc = true;
                                    }
                                }

                                if (skip_ecc)
                                {
                                    // make sure data between SOH and ETX is legit
                                    ushort prevStart = _fullStream.FindLast((byte)Parser.Message.Delimiters.Start, (ushort)(_fullStream.Current + 1), eccChar);
                                    if (prevStart < eccChar)
                                    {
                                        // detached crap
#if TRACE
                                        warningTest = 1;
                                        if (prevStart - packetStart >= warningTest && Connection.TraceWarnings)
                                        {
                                            System.Diagnostics.Trace.TraceWarning("Invalid data found in feed ({0} bytes, start pos={1}, packet len={2}): {3}",
                                                (prevStart - packetStart), packetStart, _fullStream.Size,
                                                System.Text.Encoding.ASCII.GetString(_fullStream.Buffer, packetStart, (prevStart - packetStart)));
                                        }
#endif
                                        // clear it up
                                        packetStart = prevStart;
                                        _fullStream.Current = packetStart;
                                    }

                                    bool validTimestamp = false;
                                    DateTime tsClient = DateTime.MinValue;
                                    if (ConnectionMode.UDPListener == connMode ||
                                        ConnectionMode.TCPListener == connMode)
                                    {
                                        if (eccChar < _fullStream.Size - 9 &&
                                            (byte)('\x14') == _fullStream.Buffer[eccChar + 1])
                                        {
                                            validTimestamp = true;
                                            // timestamp
                                            ushort ts_yr = _fullStream.Buffer[eccChar + 2];
                                            byte ts_mon = _fullStream.Buffer[eccChar + 3];
                                            byte ts_day = _fullStream.Buffer[eccChar + 4];
                                            byte ts_hrs = _fullStream.Buffer[eccChar + 5];
                                            byte ts_min = _fullStream.Buffer[eccChar + 6];
                                            byte ts_sec = _fullStream.Buffer[eccChar + 7];
                                            ushort ts_msec =
                                                (ushort)(
                                                (ushort)(_fullStream.Buffer[eccChar + 9] << 8) +
                                                _fullStream.Buffer[eccChar + 8]
                                                );
                                            if (ts_msec > 999) ts_msec = 999;
                                            // Note: The following checks for valid data are important - An invalid date will 
                                            // blow something up and kill the thread...
                                            if (ts_yr >= (byte)('\x40') &&
                                                ts_mon > (byte)('\x40') && ts_mon < (byte)('M') &&
                                                ts_day > (byte)('\x40') && ts_day < (byte)('`') &&
                                                ts_hrs >= (byte)('\x40') && ts_hrs < (byte)('X') &&
                                                ts_min >= (byte)('\x40') && ts_min < (byte)('|') &&
                                                ts_sec >= (byte)('\x40') && ts_sec < (byte)('|'))
                                            {
                                                try
                                                {
                                                    ts_yr = (ushort)(2000 + (ts_yr & 0x3f));
                                                    tsClient = new DateTime(ts_yr, ts_mon & 0x3f, ts_day & 0x3f, ts_hrs & 0x3f, ts_min & 0x3f, ts_sec & 0x3f, ts_msec);
                                                }
                                                catch
                                                {
                                                    tsClient = DateTime.MinValue;
                                                }
                                            }
                                        }
                                    }

                                    // copy to message and fire event
                                    velroria.Parser.Stream msgStream =
                                        new velroria.Parser.Stream(_fullStream.Buffer, _fullStream.Current,
                                        (ushort)(eccChar - packetStart + 1));
                                    if (validTimestamp)
                                    {
                                        if (tsClient != DateTime.MinValue)
                                        {
                                            msgStream.Timestamp = tsClient;
                                            eccChar += 9;
                                        }
                                        // handle IBM timestamp fubar
                                        else if ((eccChar + 10 >= _fullStream.Size) || (_fullStream.Buffer[eccChar + 10] == (byte)Parser.Message.Delimiters.Start))
                                        {
#if TRACE
                                            if (Connection.TraceWarnings)
                                            {
                                                string raw_ts = "0x";
                                                for (warningTest = 1; warningTest < 10; warningTest++)
                                                {
                                                    raw_ts += String.Format("{0:X2}", _fullStream.Buffer[eccChar + warningTest]);
                                                }
                                                System.Diagnostics.Trace.TraceWarning("Invalid message timestamp (pos={0:d4}, len={1:d4}: {2}",
                                                    eccChar + 1, _fullStream.Size, raw_ts);
                                            }
#endif
                                            eccChar += 9;
                                        }
                                    }

                                    if (null != msgStream && msgStream.Size > 0)
                                    {
                                        OnReceive(new ReceiveEventArgs(msgStream));
                                    }
                                    else
                                    {
                                        msgStream = null;
                                    }
                                    _fullStream.Current = (ushort)(eccChar + 1);													
                                }
                                else
                                {
                                    Parser.Stream tfs =
                                        new Parser.Stream(_fullStream.Buffer, _fullStream.Current, _fullStream.RemSize);
                                    if (ConnectionMode.TCPListener == connMode)
                                    {
                                        _fullStream = tfs;
                                        break;
                                    }
                                    _fullStream = null;
                                }
                            }
                            else
                            {
                                _fullStream = null;
                            }
                        } while (_fullStream != null && _fullStream.RemSize > 0);
                    }
                }
                else
                {
                    _fullStream = null;
                }
            }
        }


        // With the next version of data feed were cutting the timestamps off of all symbol messages and
        // would want to tack them on here instead.
        protected DateTime ExtractTimestamp(byte[] buffer, int offset)
        {
            DateTime ret = DateTime.MinValue;
            if (buffer.Length >= offset + 9 && buffer[offset] == (byte)('\x14'))
            {
                // timestamp
                ushort ts_yr = buffer[offset + 1];
                byte ts_mon = buffer[offset + 2];
                byte ts_day = buffer[offset + 3];
                byte ts_hrs = buffer[offset + 4];
                byte ts_min = buffer[offset + 5];
                byte ts_sec = buffer[offset + 6];
                ushort ts_msec = (ushort)(((ushort)(buffer[offset + 8]) << 8) + buffer[offset + 7]);
                if (ts_msec > 999) ts_msec = 999;

                // Note: The following checks for valid data are important - An invalid date will 
                // blow something up and kill the thread...
                if (ts_yr >= (byte)('\x40') &&
                    ts_mon > (byte)('\x40') && ts_mon < (byte)('M') &&
                    ts_day > (byte)('\x40') && ts_day < (byte)('`') &&
                    ts_hrs >= (byte)('\x40') && ts_hrs < (byte)('X') &&
                    ts_min >= (byte)('\x40') && ts_min < (byte)('|') &&
                    ts_sec >= (byte)('\x40') && ts_sec < (byte)('|'))
                {
                    try
                    {
                        ts_yr = (ushort)(2000 + (ts_yr & 0x3f));
                        ret = new DateTime(ts_yr, ts_mon & 0x3f, ts_day & 0x3f, ts_hrs & 0x3f, ts_min & 0x3f, ts_sec & 0x3f, ts_msec);
                    }
                    catch
                    {
                        ret = DateTime.MinValue;
                    }
                }
            }

            return ret;
        }

        // Currently not called.
        protected void ProcessIncomingDataPreClientTS(velroria.Parser.Stream stream)
        {
            lock (_incomingDataLock)
            {
                // Check arg.
                if (stream.Size == 0 || stream.Size > 32768) // max recv size for a udp datagram...
                {
                    _fullStream = null;
                    return;
                }

                // NOTE:
                //
                // Although several of the data connections are connection-oriented (TCP), there are
                // reasons why we need to go through the code that deals with partital packets.
                //
                // 1. There are many examples where the packets get combined before we can receive
                // them.  Once such example is the server pulling a whole bunch of packets from the 
                // database and then sending them all in one burst, knowing that we can handle it.
                //
                // 2. The USB chid programs seem to group packets together.  We suspect this is 
                // because they need some time to initiate the USB send command.  
                //
                // 3. All of the http-based connection types are stream-based.


                if (_fullStream == null)
                {
                    _fullStream = stream;
                    stream = null;
                }
                else
                {
                    _fullStream.Append(stream);
                    stream = null;
                }

                ConnectionMode connMode = _activeMode;
                if (ConnectionMode.UDPListener != connMode &&
                    ConnectionMode.TCPListener != connMode)
                {
                    // If we're not using a protocol with explicit packet boundaries, then
                    // we assume the server has properly formatted the feed and we can rely
                    // on the newlines.
                    // There is a chance to improve this a little by timestamping messages on 
                    // receive and then looking at the 8-bit pre-CLIENTTS message timestamp.
                    // We could do various buffering and cross-checking to refine our answers,
                    // but with millions of messages flying to thousands of clients, it's not
                    // worth the cost.


                    // get pos of first c/r
                    ushort fullStreamNextCrPos = _fullStream.Find((byte)('\n'));
                    while (fullStreamNextCrPos < _fullStream.Size)
                    {
                        // adjust to number of bytes until new line	
                        ushort packetLength = (ushort)(fullStreamNextCrPos - _fullStream.Current);
                        ushort numBytesToShed = (ushort)(packetLength + 1);

                        for (;
                            packetLength != 0 &&
                            packetLength < _fullStream.RemSize &&
                            _fullStream.Buffer[_fullStream.Current + packetLength - 1] == (byte)('\r');
                            packetLength--
                            );
                        if (packetLength > 0)
                        {
                            // copy to message and fire event
                            velroria.Parser.Stream msgStream =
                                new velroria.Parser.Stream(_fullStream.Buffer, _fullStream.Current, packetLength);
                            if (null != msgStream && msgStream.Size > 0)
                            {
                                OnReceive(new ReceiveEventArgs(msgStream));
                            }
                            else
                            {
                                msgStream = null;
                            }

                            // adjust buffer to point to newline past extracted message
                            if (!_fullStream.MoveCurrent(numBytesToShed))
                            {
                                break;
                            }
                            else
                            {
                                fullStreamNextCrPos = _fullStream.Find((byte)('\n'));
                            }
                        }
                        else
                        {
                            if (_fullStream.RemSize == 0)
                            {
                                _fullStream = null;
                                break;
                            }
                            _fullStream.MoveCurrent(1);
                            fullStreamNextCrPos = _fullStream.Find((byte)('\n'));
                        }
                    }
                }

                // check for any partial message that may still exist after loop
                if (_fullStream != null && _fullStream.RemSize > 0)
                {
                    // check to see if the Stream is "padded" otherwise this will 
                    // cause problems with the checks for timestamps (ProcessIncomingData()) 
                    // on the message when running in server mode
                    if (_fullStream.RemSize < _fullStream.Size)
                    {
                        _fullStream = new Parser.Stream(_fullStream.Buffer, _fullStream.Current, _fullStream.RemSize);
                    }

                    // Fire the event for incoming data
                    if (ConnectionMode.UDPClient == connMode)
                    {
                        _fullStream.Current = 0;
                        OnReceive(new ReceiveEventArgs(_fullStream));
                        _fullStream = null;
                    }

                    if (ConnectionMode.TCPListener == connMode ||
                        ConnectionMode.UDPListener == connMode)
                    {
                        int warningTest;

                        // Protocols that use explicit packet boundaries
                        do
                        {
                            ushort packetStart = _fullStream.Find(
                                (byte)Parser.Message.Delimiters.Start /* SOH is at beginning of all packets*/
                                );
                            if (packetStart < _fullStream.Size)
                            {
                                _fullStream.Current = packetStart;
                                ushort eccChar = _fullStream.Find(
                                    (byte)Parser.Message.Delimiters.End /* ECC (End Code for Communications) is at end of all packets */
                                    );
                                bool skip_ecc = (eccChar < _fullStream.Size);
                                // for TCP, make sure we don't find ETX in the ts
                                if (skip_ecc && ConnectionMode.TCPListener == connMode &&
                                    eccChar + 9 >= _fullStream.Size)
                                {
                                    if (eccChar == _fullStream.Size - 1)
                                    {
                                        // invalid - this is the last byte available and we're
                                        // looking for ts to follow...
                                        skip_ecc = false;
                                    }
                                    else if (_fullStream.Buffer[eccChar + 1] == (byte)('\x14'))
                                    {
                                        // evidently ETX in the ts
                                        skip_ecc = false;
                                    }
                                    else
                                    {
                                        skip_ecc = true;
                                    }
                                }

                                if (skip_ecc)
                                {
                                    // make sure data between SOH and ETX is legit
                                    ushort prevStart = _fullStream.FindLast((byte)Parser.Message.Delimiters.Start, (ushort)(_fullStream.Current + 1), eccChar);
                                    if (prevStart < eccChar)
                                    {
                                        // detached crap
#if TRACE
                                        warningTest = 1;
                                        if (prevStart - packetStart >= warningTest && Connection.TraceWarnings)
                                        {
                                            System.Diagnostics.Trace.TraceWarning("Invalid data found in feed ({0} bytes, start pos={1}, packet len={2}): {3}",
                                                (prevStart - packetStart), packetStart, _fullStream.Size,
                                                System.Text.Encoding.ASCII.GetString(_fullStream.Buffer, packetStart, (prevStart - packetStart)));
                                        }
#endif
                                        // clear it up
                                        packetStart = prevStart;
                                        _fullStream.Current = packetStart;
                                    }

                                    bool validTimestamp = false;
                                    DateTime tsClient = DateTime.MinValue;
                                    if (ConnectionMode.UDPListener == connMode ||
                                        ConnectionMode.TCPListener == connMode)
                                    {
                                        if (eccChar < _fullStream.Size - 9 &&
                                            (byte)('\x14') == _fullStream.Buffer[eccChar + 1])
                                        {
                                            validTimestamp = true;
                                            // timestamp
                                            ushort ts_yr = _fullStream.Buffer[eccChar + 2];
                                            byte ts_mon = _fullStream.Buffer[eccChar + 3];
                                            byte ts_day = _fullStream.Buffer[eccChar + 4];
                                            byte ts_hrs = _fullStream.Buffer[eccChar + 5];
                                            byte ts_min = _fullStream.Buffer[eccChar + 6];
                                            byte ts_sec = _fullStream.Buffer[eccChar + 7];
                                            ushort ts_msec =
                                                (ushort)(
                                                (ushort)(_fullStream.Buffer[eccChar + 9] << 8) +
                                                _fullStream.Buffer[eccChar + 8]
                                                );
                                            if (ts_msec > 999) ts_msec = 999;
                                            // Note: The following checks for valid data are important - An invalid date will 
                                            // blow something up and kill the thread...
                                            if (ts_yr >= (byte)('\x40') &&
                                                ts_mon > (byte)('\x40') && ts_mon < (byte)('M') &&
                                                ts_day > (byte)('\x40') && ts_day < (byte)('`') &&
                                                ts_hrs >= (byte)('\x40') && ts_hrs < (byte)('X') &&
                                                ts_min >= (byte)('\x40') && ts_min < (byte)('|') &&
                                                ts_sec >= (byte)('\x40') && ts_sec < (byte)('|'))
                                            {
                                                try
                                                {
                                                    ts_yr = (ushort)(2000 + (ts_yr & 0x3f));
                                                    tsClient = new DateTime(ts_yr, ts_mon & 0x3f, ts_day & 0x3f, ts_hrs & 0x3f, ts_min & 0x3f, ts_sec & 0x3f, ts_msec);
                                                }
                                                catch
                                                {
                                                    tsClient = DateTime.MinValue;
                                                }
                                            }
                                        }
                                    }

                                    // copy to message and fire event
                                    velroria.Parser.Stream msgStream =
                                        new velroria.Parser.Stream(_fullStream.Buffer, _fullStream.Current,
                                        (ushort)(eccChar - packetStart + 1));
                                    if (validTimestamp)
                                    {
                                        if (tsClient != DateTime.MinValue)
                                        {
                                            msgStream.Timestamp = tsClient;
                                            eccChar += 9;
                                        }
                                        // handle IBM timestamp fubar
                                        else if ((eccChar + 10 >= _fullStream.Size) || (_fullStream.Buffer[eccChar + 10] == (byte)Parser.Message.Delimiters.Start))
                                        {
#if TRACE
                                            if (Connection.TraceWarnings)
                                            {
                                                string raw_ts = "0x";
                                                for (warningTest = 1; warningTest < 10; warningTest++)
                                                {
                                                    raw_ts += String.Format("{0:X2}", _fullStream.Buffer[eccChar + warningTest]);
                                                }
                                                System.Diagnostics.Trace.TraceWarning("Invalid message timestamp (pos={0:d4}, len={1:d4}: {2}",
                                                    eccChar + 1, _fullStream.Size, raw_ts);
                                            }
#endif
                                            eccChar += 9;
                                        }
                                    }

                                    if (null != msgStream && msgStream.Size > 0)
                                    {
                                        OnReceive(new ReceiveEventArgs(msgStream));
                                    }
                                    else
                                    {
                                        msgStream = null;
                                    }
                                    _fullStream.Current = (ushort)(eccChar + 1);													
                                }
                                else
                                {
                                    Parser.Stream tfs =
                                        new Parser.Stream(_fullStream.Buffer, _fullStream.Current, _fullStream.RemSize);
                                    if (ConnectionMode.TCPListener == connMode)
                                    {
                                        _fullStream = tfs;
                                        break;
                                    }
                                    _fullStream = null;
                                }
                            }
                            else
                            {
                                _fullStream = null;
                            }
                        } while (_fullStream != null && _fullStream.RemSize > 0);
                    }
                }
                else
                {
                    _fullStream = null;
                }
            }
        }
        #endregion Data Processing
        #endregion 

        protected string _username = "";
		protected string _password = "";
		protected string _server = "";
        protected ushort _port = 0;
        protected string _multicast = "";
        protected ConnectionMode _connectionMode = ConnectionMode.Default;
        protected ConnectionMode _activeMode = ConnectionMode.Default;
        protected bool _reconnectPending = false;
        protected Net.Connector _connector = null;

        // _fullStream maintains the current data stream still being captured		
        protected velroria.Parser.Stream _fullStream = null;
        protected bool _incomplete = false;
        protected object _incomingDataLock = new object();

		protected string _secondaryServer = "";
    }
} // end of namespace velroria.Net
