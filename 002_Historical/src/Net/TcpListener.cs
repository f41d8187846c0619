using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using velroria.Parser;

namespace velroria.Net
{
	/// <summary>
	/// TCP/IP listening connector
	/// </summary>
	internal class TcpListener : Connector
	{
		protected IPEndPoint _local;
		protected System.Net.Sockets.TcpListener _listener;
		protected Queue<Stream> _packets = new Queue<Stream>();
		protected ManualResetEvent _packetEvent = new ManualResetEvent( false );
		protected ManualResetEvent _exitEvent = new ManualResetEvent( false );

		protected SocketState _openSocketState;
		protected int _socketReceiveBufferSize = 16384;

		protected Thread _packetThread;

		protected Thread _syncThread;
		protected bool _synchronous = false;

		/// <summary>
		/// Listen on specified IP address and port number
		/// </summary>
		/// <param name="server">IP address</param>
		/// <param name="port">Port number</param>
		public TcpListener( string server, ushort port )
		{
			// An endpoint with port 0 would bind to a port the system picks, so zero is rejected.
			if ( 0 == port )
				throw new Exception( "Invalid port number (must be non-zero)" );

			IPAddress address;
			// A null or unparseable address falls back to listening on every local interface.
			IPEndPoint endpoint = new IPEndPoint( IPAddress.TryParse( server, out address ) ? address : IPAddress.Any, port );

			_local = endpoint;
			_dataTimeout = 30;
			// The timer is only set up here; Connect starts it.
			InitializeDataTimer();
		}

		/// <summary>
		/// Activate listening connector
		/// </summary>
		public override void Connect()
		{
			try
			{
				// Calling Connect while active tears down first, which is how OnReceive and
				// OnDataTimeout restart the listener.
				if ( Status.Disconnected != _status )
					Disconnect();

				SetStatus( Status.Connecting );

				// exit thread before clearing packet cache
				lock ( _packets )
				{
					// The exit event must be cleared before a new ServiceEvents loop starts, or it
					// would quit at once.
					_exitEvent.Reset();
					_packetEvent.Reset();
					_packets.Clear();
				}

				if ( _synchronous )
				{
					Thread syncThread = new Thread( new ThreadStart( SyncReceive ) );
					syncThread.Priority = ThreadPriority.AboveNormal;
					syncThread.Start();
					_syncThread = syncThread;
				}
				else
				{
					_listener = new System.Net.Sockets.TcpListener( _local );
					_listener.Start();
					// Only one accept is posted and OnAccept posts no other, so a further client
					// is taken only after Connect runs again.
					_listener.BeginAcceptSocket( new AsyncCallback( OnAccept ), _listener );
				}

				SetStatus( Status.Connected );

				// now start checking packet cache
				Thread thread = new Thread( new ThreadStart( this.ServiceEvents ) );
				thread.Start();

				// store thread after it has been started (race cond)
				_packetThread = thread;
				StartDataTimer();
			}
			catch ( Exception ex )
			{
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error connecting TCP listener: {0}", ex.Message );

				// Failures are not rethrown; callers see them only as the Error status.
				SetStatus( Status.Error );
			}
		}

		/// <summary>
		/// Deactivate listening connector
		/// </summary>
		public override void Disconnect()
		{
			try
			{
				// indicate exiting state
				SetStatus( Status.Disconnecting );
				// Stopped first so a timeout cannot call Connect during teardown.
				StopDataTimer();

				// close listener and client connection
				_listener.Stop();

				if ( _openSocketState != null )
				{
					// Cancel is set before closing so the OnReceive callback triggered by the
					// close skips EndReceive.
					_openSocketState.Cancel = true;

					// close connection with client; will throw exception in async receives
					_openSocketState.Socket.Close();
					_openSocketState = null;
				}

				// wait for exception to kick in before disposing thread handles
				if ( _synchronous && _syncThread != null )
				{
					Thread.Sleep( 100 );
					_syncThread = null;
				}

				// exit thread before clearing packet cache
				lock ( _packets )
				{
					// WaitAny reports the lowest signaled index, so the packet event is reset to
					// let the exit event win.
					_packetEvent.Reset();
					_exitEvent.Set();
					_packets.Clear();
				}

				// allow thread to exit
				Thread.Sleep( 10 );
				// Join is skipped when running on the packet thread itself, which would otherwise
				// wait on itself forever.
				if ( _packetThread != null && _packetThread != Thread.CurrentThread )
					_packetThread.Join();

				// indicate disconnected state
				SetStatus( Status.Disconnected );
			}
			catch ( Exception ex )
			{
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error disconnecting TCP listener: {0}", ex.Message );
			}
		}

		/// <summary>
		/// Connection handler
		/// </summary>
		/// <param name="ar">Connection state and result</param>
		protected void OnAccept( IAsyncResult ar )
		{
			try
			{
				// update client connection status
				Socket client = _listener.EndAcceptSocket( ar );
				// Only this first receive uses a 1500-byte buffer; later ones use
				// _socketReceiveBufferSize.
				SocketState cstate = new SocketState( client, 1500 );
				_openSocketState = cstate;
				StartDataTimer();

				client.BeginReceive( cstate.Buffer, 0, cstate.BufferSize, SocketFlags.None, new AsyncCallback( OnReceive ), cstate );
			}
			catch ( ObjectDisposedException )
			{
				// normal exception on disconnect
			}
			catch ( Exception ex )
			{
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error accepting connection in TCP listener: {0}", ex.Message );
			}
		}

		/// <summary>
		/// Receive handler
		/// </summary>
		/// <param name="ar">Receive result</param>
		protected void OnReceive( IAsyncResult ar )
		{
			try
			{
				SocketState cstate = (SocketState) ar.AsyncState;

				// exit if we are disconnected and sending is cancelled
				if ( null != cstate && !cstate.Cancel )
				{
					int recv = cstate.Socket.EndReceive( ar );
					// Zero bytes from EndReceive means the remote side closed the connection.
					if ( recv > 0 )
					{
						StartDataTimer();

						// get result data & release persisted handle
						byte[] data = cstate.DettachBuffer();
						Socket socket = cstate.Socket;
						if ( recv > 0 && data != null )
						{
							try
							{
								// The ushort cast holds because receives are at most 16384 bytes,
								// below 65535.
								QueuePacket( new Stream( data, (ushort) recv ) );
							}
							catch ( Exception ex )
							{
								if ( Connection.TraceErrors )
									Trace.TraceInformation( "Error queueing {0} bytes received by TCP Listener at {1}: {2}", recv, DateTime.Now.ToString( "HH:mm:ss" ), ex.Message );
							}
						}

						// set to wait for next answer if socket is still available
						if ( null != socket )
						{
							// Each receive gets its own SocketState, so the next receive does not
							// write into the packet just queued.
							cstate = new SocketState( socket, _socketReceiveBufferSize );
							_openSocketState = cstate;

							// send & persist handle till server kills it
							socket.BeginReceive( cstate.Buffer, 0, cstate.BufferSize, SocketFlags.None, new AsyncCallback( this.OnReceive), cstate );
						}
					}
					else if ( Status.Connected == _status )
					{
						// client disconnected abruptly
						if ( Connection.TraceInfo )
							Trace.TraceError( "Tcp Listener: remote disconnected" );

						// close the client connection and listen again
						if ( null != _openSocketState && null != _openSocketState.Socket )
						{
							try
							{
								_openSocketState.Socket.Close();
							}
							catch ( Exception ex )
							{
								if ( Connection.TraceErrors )
									Trace.TraceError( "Error closing socket after remote disconnected: {0}", ex.Message );
							}
						}
						Connect();
					}
				}
			}
			catch ( ObjectDisposedException )
			{
				// normal exception on disconnect			
			}
			catch ( Exception ex )
			{
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error receiving data in TCP listener: {0}", ex.Message );
			}
		}

		/// <summary>
		/// Reconnect client when data timeout
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event arguments</param>
		protected override void OnDataTimeout( object sender, System.Timers.ElapsedEventArgs e )
		{
			// Only a connected listener is restarted; a stopped or failed one stays down.
			if ( Status.Connected == _status )
				Connect();
		}

		/// <summary>
		/// SYNCRHONOUS packet receipt handler
		/// </summary>
		protected void SyncReceive()
		{
			bool cancel = false;

			byte[] buffer = new byte[16384];

			while ( !cancel && _openSocketState.Socket != null )
			{
				try
				{
					int recv = _openSocketState.Socket.Receive( buffer, SocketFlags.None );

					Stream stream = ( recv > 0 ) ? new Stream( buffer, (ushort) recv ) : null;
					if ( stream != null )
						QueuePacket( stream );
				}
				catch ( SocketException ex )
				{
					// remote disconnect
					if ( SocketError.Interrupted == ex.SocketErrorCode &&
						( Status.Disconnecting == _status || Status.Disconnected == _status ) )
					{
						// internal disconnect 
						cancel = true;
					}
					else
						if ( Connection.TraceErrors )
							Trace.TraceError( "Tcp Listener socket exception: {0}, error code: {1}", ex.Message, ex.ErrorCode );
				}
				catch ( ObjectDisposedException )
				{
					// expected exception on shutdown while still in spin loop
					cancel = true;
				}
				catch ( Exception ex )
				{
					cancel = true;
					if ( Connection.TraceErrors )
						Trace.TraceError( "Tcp Listener receiving thread exited due to critical error: {0}", ex.Message );
				}
			}
		}

		/// <summary>
		/// Thread-safe queue handler for received packets
		/// </summary>
		/// <param name="stream">Data stream</param>
		protected void QueuePacket( Stream stream )
		{
			lock ( _packets )
			{
				_packets.Enqueue( stream );
				_packetEvent.Set();
			}
		}

		/// <summary>
		/// Event loop processing for received packets
		/// </summary>
		public void ServiceEvents()
		{
			bool exit = false;

			WaitHandle[] events = new WaitHandle[2] { _packetEvent, _exitEvent };

			while ( !exit )
			{
				int handle = WaitHandle.WaitAny( events );
				if ( WaitHandle.WaitTimeout == handle )
				{   // nop
				}
				else if ( 1 == handle )
				{
					exit = true;
				}
				else if ( 0 == handle )
				{   // any packets?
					ServiceQueue();
				}
			}
		}

		/// <summary>
		/// Checks the data packet cache and services the first packet that has been queued.
		/// </summary>
		public void ServiceQueue()
		{
			Stream stream = null;

			// One packet is served per wake-up; the event is reset only when the queue is found
			// empty under the lock, so a packet enqueued meanwhile is never missed.
			lock ( _packets )
			{
				if ( _packets.Count > 0 )
				{
					stream = _packets.Dequeue();
				}
				else
					_packetEvent.Reset();
			}

			if ( stream != null )
			{
				try
				{
					// The handler runs outside the lock so a slow handler does not block receive
					// callbacks from queueing.
					OnReceive( new ReceiveEventArgs( stream ) );
				}
				catch ( Exception ex )
				{
					// Handler errors are always traced, whatever TraceErrors says, and the service
					// loop continues.
					Trace.TraceError( "Error processing {0} bytes received by Tcp Listener at {1}: {2}", stream.Size, DateTime.Now.ToString( "HH:mm:ss" ), ex.Message );
				}
			}
		}
	}
}
