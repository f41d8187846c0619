using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using velroria.Parser;
using Stream = velroria.Parser.Stream;

namespace velroria.Net
{
    /// <summary>
    /// Provide implementation of VelroRia class usable only as a UDP listener
    /// </summary>
    internal class UdpListener : Connector
    {
        /// <summary>
        /// Construct a new Udp Listener
        /// </summary>
        /// <param name="server">A string that specfies the server to connect to (DNS or IP address)</param>
        /// <param name="port">An unsigned integer that specifies the port number for the specified server's Udp port</param>
        /// <remarks>
        /// Udp Listener must be specified a non-zero port number upon construction
        /// 
        /// This type of Udp Listener has no means to send commands to a server
        /// and will only receive Udp data specifically sent and addressed to the IP
        /// address of the machine running this Udp Listener
        /// 
        /// Use this type of listener when you wish to receive Udp data only.
        /// </remarks>
        public UdpListener(string server, UInt16 port)
        {
            if (port > 0)
            {
                IPAddress ip;
                // A server string that is not an IP literal, such as a DNS name or an empty
                // string, binds to IPAddress.Any on the given port.
                IPEndPoint ep = new IPEndPoint(IPAddress.TryParse(server, out ip) ? ip : IPAddress.Any, port);
                _local = ep;
                // IPAddress.None marks "no multicast"; Connect compares against it to decide
                // whether to join a group.
                _multicast = IPAddress.None;
            }
            else throw new InvalidConnectionParametersException("Udp Listener requires port different than 0");
        }

        /// <summary>
        /// Construct a new Udp Listener capable of reading Udp multicast datastreams
        /// </summary>
        /// <param name="server">A string that specfies the server to connect to (DNS or IP address)</param>
        /// <param name="port">An unsigned integer that specifies the port number for the specified server's Udp port</param>
        /// <param name="multicast">A string that specifies the multicast address</param>
        /// <remarks>
        /// Udp Listener must be specified a non-zero port number upon construction
        /// 
        /// Upon construction when a non-empty and valid multicast address is specified
        /// then port is expected to be the same number for both the server and the client.
        /// This listener will only be capabled of listening to incoming multicast datagrams.
        /// It will not be capable of receiving unicast datagrams.
        /// 
        /// Use this type of listener when you wish to receive Udp multicast data only.
        /// Otherwise use the version of the constructor that does not specify a multicast
        /// address.
        /// </remarks>
        public UdpListener(string server, UInt16 port, string multicast)
        {
            if (port > 0)
            {
                IPAddress ip;
                IPEndPoint ep = new IPEndPoint(IPAddress.TryParse(server, out ip) ? ip : IPAddress.Any, port);
                _local = ep;

                // A null or empty multicast string means unicast. An unparseable address throws
                // here rather than later in Connect.
                if ((null != multicast) && (multicast.Length > 0))
                {
                    if (!IPAddress.TryParse(multicast, out _multicast)) throw new InvalidConnectionParametersException("Invalid multicast IP address specified '" + multicast + "'");
                }
                else _multicast = IPAddress.None;
            }
            else throw new InvalidConnectionParametersException("Udp Listener requires port different than 0");
        }

		/// <summary>
		/// Connect to server, allows class object to be reused by calling Disconnect() and
		/// returning connection state back into "connect-ready" state
		/// </summary>
		/// <remarks>
		/// This method is asynchronous and will return immediately
		/// </remarks>
        public override void Connect()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            //  Set the receive buffer size.  To avoid corrupted streams if packets are not read from socket
            //  quickly enough set this larger than the expected data bursts, giving ample time
            //  for receipt of packets before they cannot be placed in this buffer
            _socket.ReceiveBufferSize = _socketReceiveBufferSize;
            // Set before Bind so that several listeners can bind the same port on one machine.
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            try
            {
                _socket.Bind(_local);

                if (_multicast != IPAddress.None)
                {
                    // The group is joined on the interface from _local; with IPAddress.Any the
                    // system picks the interface.
                    _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_multicast, _local.Address));
                    //  Always set this to zero... this prevents traffic being echoed by the network
                    _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
                }
            }
            catch
            {
                // The socket is closed so a failed bind or join does not keep the port. The status
                // has not changed yet.
                _socket.Close();
                throw;
            }
            SetStatus(Status.Connecting);

            //  reset event and queue, should be 0 but cannot be sure
            lock (_packets) { _exitEvent.Reset(); _packetEvent.Reset(); _packets.Clear(); }

            // _synchronous starts true, so a dedicated thread does blocking receives. The callback
            // path is used only if it is set to false.
            if (_synchronous)
            {
                Thread t = new Thread(SyncReceive);
                t.Priority = ThreadPriority.AboveNormal;
                t.Start();
                _syncThread = t;
            }
            else
            {
                //  start a callback for socket reads
                SocketState state = new SocketState(_socket, 1500);
                // Each receive holds at most 1500 bytes per datagram.
                _socket.BeginReceive(state.Buffer, 0, state.BufferSize, SocketFlags.None, OnReceive, state);
            }

            SetStatus(Status.Connected);

            //  Start packet servicing thread
            Thread thread = new Thread(ServiceEvents);
            // Handlers run on this servicing thread, not on the receiving one, so a slow handler
            // does not stall reading. The 1 MB socket buffer absorbs bursts in the meantime.
            thread.Start();
            _packetThread = thread;
        }
        
		/// <summary>
		/// Closes the Udp Listener
		/// </summary>
		/// <remarks>
		/// This closes the network connection.  This object can then be reused to allow
		/// this embedded DDF plus client to reconnect with the data server without
		/// having to destroy/create classes (as long as setting are unchanged)
		/// </remarks>
        public override void Disconnect()
        {

            // Disconnecting is set before Close so the receive thread treats the resulting socket
            // error as a normal exit.
            SetStatus(Status.Disconnecting);
            _socket.Close();

            //	ensure synchronous reading thread has a chance to exit before object is reused
            if (_synchronous && _syncThread != null)
            {
                // A fixed 100 ms wait rather than a Join; the receive thread exits on its own once
                // the socket is closed.
                Thread.Sleep(100);
                _syncThread = null;
            }

            //  work with packet queue reset events and clear queue
            lock (_packets) { _packetEvent.Reset(); _exitEvent.Set(); _packets.Clear(); }

            //  make sure servicing thread had a chance to read the event and exit
            Thread.Sleep(10);
            // The Join is skipped when Disconnect runs on the servicing thread itself, for example
            // from a receive handler, which would otherwise wait on itself forever.
            if (_packetThread != null && _packetThread != Thread.CurrentThread) _packetThread.Join();

            SetStatus(Status.Disconnected);
            _socket = null;
        }

        //  Synchronous receive method runs on its own thread
        protected void SyncReceive()
        {
            bool exit = false;
            byte[] buffer = new byte[1500];
            while (!exit && _socket != null)
            {
                try
                {
                    int count = _socket.Receive(buffer, SocketFlags.None);
                    // The count always fits a UInt16 because the buffer is 1500 bytes. Empty
                    // datagrams are dropped.
                    Stream stream = (count > 0) ? new Stream(buffer, (UInt16)count) : null;
                    if (stream != null) QueuePacket(stream);
                }
                catch (SocketException ex)
                {
                    //  10004 is returned when _socket.Close() is executed during Udp Listener.Disconnect()
                    //  this is expected in this case and threrefore exit without reporting an error
                    if (ex.ErrorCode == 10004 && (Status.Disconnecting == _status || Status.Disconnected == _status)) exit = true;
                    else if (Connection.TraceErrors) Trace.TraceError("Udp Listener socket exception: {0}, error code: {1}", ex.Message, ex.ErrorCode);
                }
                catch (ObjectDisposedException)
                {
                    // The socket was disposed by Disconnect; this is a normal exit.
                    exit = true;
                }
                catch (Exception ex)
                {
                    exit = true; //  critical failure, exit thread
                    if (Connection.TraceErrors) Trace.TraceError("Udp Listener receiving thread exited due to critical error: {0}", ex.Message);
                }
            }
        }

        protected void OnReceive(IAsyncResult ar)
        {
            try {
				SocketState state = (SocketState)ar.AsyncState;
				if ( (null != state) && (null != state.Socket) ) {
					int count  = state.Socket.EndReceive(ar);
					Stream stream = (count > 0) ? new Stream(state.Buffer, (UInt16)count) : null;
					if (null != stream) QueuePacket(stream);
					
					// The next receive is posted only while _socket is set. Once Disconnect clears
					// it, the chain stops.
					if (null != _socket) {
						Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
						_socket.BeginReceive(state.Buffer, 0, state.BufferSize, SocketFlags.None, OnReceive, state);
					}
				}
			}
			catch (ObjectDisposedException)
			{}
            catch (Exception ex)
            {
                if (Connection.TraceErrors)
                    Trace.TraceError("Error receiving data in UDP Listener: {0}", ex.Message);
            }
        }

        protected void QueuePacket(Stream stream)
        {
            lock(_packets)
            {
                _packets.Enqueue(stream);
                // The event is manual-reset, so one Set covers any number of queued packets. It
                // stays signalled until ServiceQueue finds the queue empty.
                _packetEvent.Set();
            }        
        }

        public void ServiceEvents()
        {
            bool exit = false;
            WaitHandle[] events = new WaitHandle[]
            {
                _packetEvent, _exitEvent
            };

            while (!exit)
            {
                // Waits without a timeout, so WaitTimeout is never returned. Index 0 is packets
                // and index 1 is exit. When both are signalled, WaitAny returns the lower index;
                // Disconnect clears the queue and resets the packet event before setting exit.
                int ev = WaitHandle.WaitAny(events);
                if (WaitHandle.WaitTimeout != ev)
                {
                    //  client disconnecting from data server
                    if (1 == ev)
                    {
                        exit = true;
                    }
                    //  packets queued for processing
                    else if (ev == 0)
                    {
                        // Each wake handles one packet; the still-set event wakes the loop again
                        // until the queue is drained.
                        ServiceQueue();
                    }
                }
            }
        }

        public void ServiceQueue()
        {
            Stream stream = null;
            lock (_packets)
            {
                // The reset happens under the same lock as Enqueue and Set, so a packet queued
                // concurrently cannot be left without a signal.
                if (_packets.Count > 0) stream = _packets.Dequeue();
                else _packetEvent.Reset();
            }

            //  only send notifications for on data packets
            if (stream != null) OnReceive(new ReceiveEventArgs(stream));
        }

        protected IPEndPoint _local;
        protected Socket _socket;
        protected IPAddress _multicast;
        protected Thread _packetThread;
        protected Thread _syncThread;
        protected Queue<Stream> _packets = new Queue<Stream>();
        protected ManualResetEvent _packetEvent  = new ManualResetEvent(false);
        protected ManualResetEvent _exitEvent    = new ManualResetEvent(false);
        protected bool _synchronous = true;
        /// <summary>
        /// 1 MB (1,048,576 bytes), applied to the socket in Connect.
        /// </summary>
        protected int _socketReceiveBufferSize = (1 * 1024 * 1024);
    }
}
