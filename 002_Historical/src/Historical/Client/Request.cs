using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Globalization;

namespace velroria.Historical.Client
{
	//******************************************************************
	/// <summary>
	/// Abstract base class for historical queries with support for asynchronous requests, responses, and cancel.
	/// </summary>
	//******************************************************************
	public abstract class Request : IProperyCollection
	{
		//******************************************************************
		/// <summary>Delegate for NewRecord event</summary>
		//******************************************************************
		public delegate void NewRecordEventHandler( object sender, NewRecordEventArgs e );

		//******************************************************************
		/// <summary>
		/// Occurs for each new record received (or batch of records if BatchSize > 0) reulting from a
		/// call to BeginResponse()
		/// </summary>
		//******************************************************************
		public event NewRecordEventHandler NewRecord;

		//******************************************************************
		/// <summary>Delegate for StatusChange event</summary>
		//******************************************************************
		public delegate void StatusChangeEventHandler( object sender, StatusChangeEventArgs e );

		//******************************************************************
		/// <summary>
		/// Occurs when processing status of request has changed.
		/// </summary>
		//******************************************************************
		public event StatusChangeEventHandler StatusChange;

		protected string _username;
		protected string _password;
		protected string _server;
		protected string _symbol;
		protected DateTime _start = DateTime.MinValue;
		protected DateTime _end	= DateTime.MaxValue;
		protected int _maxRecords;
		protected int _extraRecords;
		protected DownloadFormat _downloadFormat;
		protected SortOrder _sortOrder;
		protected int _batchSize;
		protected BatchUnits _batchUnits;
		protected bool _normalizeTimestamps;
		protected ushort _timeout = 30;
		protected bool _keepAlive;
		protected bool _gzip = true;
		protected bool _deflate = true;
		protected uint _serverBufferSize;
		internal HttpState _state;

		protected RequestStatus _status;
		protected Thread _responseThread;
		/// <summary>
		/// Read callbacks fill this queue and the response thread drains it, both under a lock on
		/// the queue itself. A null entry marks end of stream.
		/// </summary>
		protected Queue<byte[]> _responseQueue = new Queue<byte[]>();
		protected ManualResetEvent _responseEvent = new ManualResetEvent( false );
		protected ManualResetEvent _cancelEvent = new ManualResetEvent( false );

		/// <summary>
		/// Holds the bytes after the last LF seen so far, which are carried into the next read.
		/// </summary>
		protected byte[] _responseBuffer;
		protected byte[] _lastpacket;
		protected string _errorMessage = "";
		protected CultureInfo _savedLocalCultureInfo;
		protected Timer _cancelTimer;

		//******************************************************************
		/// <summary>
		/// Default constructor
		/// </summary>
		//******************************************************************
		protected Request( )
		{

		}

		//******************************************************************
		/// <summary>
		/// Raises NewRecord event
		/// </summary>
		/// <param name="e">EventInfo for new record/batch reveived</param>
		//******************************************************************
		protected virtual void OnNewRecord( NewRecordEventArgs e )
		{
			// Records are not delivered while canceling or after a cancel.
			if ( NewRecord != null && _status != RequestStatus.Canceling && _status != RequestStatus.Canceled )
			{
				// Handlers run under the caller's saved culture. en-US is then set again, saving
				// the caller's culture anew, because this is reached from parsing that runs under
				// en-US.
				RestoreThreadCultureInfo( );
				NewRecord( this, e );
				SetThreadCultureInfo( "en-US", true );		// for data parsing consistency
			}
		}

		//******************************************************************
		/// <summary>
		/// Raises StatusChange event
		/// </summary>
		/// <param name="e">EventInfo for status change</param>
		//******************************************************************
		protected virtual void OnStatusChange( StatusChangeEventArgs e )
		{
			if ( StatusChange != null )
				StatusChange( this, e );
		}

		//******************************************************************
		/// <summary>
		/// Abstract method, derived classes must implement to return historical
		/// results from the server
		/// </summary>
		/// <returns>List of IRecords or CSV strings, depending on download format</returns>
		//******************************************************************
		public abstract List<IRecord> GetResponse();

		//******************************************************************
		/// <summary>
		/// Historical server
		/// </summary>
		//******************************************************************
		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}

		//******************************************************************
		/// <summary>
		/// Username for server authentication
		/// </summary>
		//******************************************************************
		public string Username
		{
			get { return _username; }
			set { _username = value; }
		}

		//******************************************************************
		/// <summary>
		/// Password for server authentication
		/// </summary>
		//******************************************************************
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		//******************************************************************
		/// <summary>
		/// Symbol or comma-delimited mutiple symbols; for continuous contracts, indicator must be included in symbol.
		/// </summary>
		//******************************************************************
		public string Symbol
		{
			get { return _symbol; }
			set { _symbol = value; }
		}

		//******************************************************************
		/// <summary>
		/// Start timestamp of interest, defaults to DateTime.MinValue
		/// </summary>
		//******************************************************************
		public DateTime Start
		{
			get { return _start; }
			set { _start = value; }
		}

		//******************************************************************
		/// <summary>
		/// End timestamp of interest, defaults to DateTime.MaxValue
		/// </summary>
		//******************************************************************
		public DateTime End
		{
			get { return _end; }
			set { _end = value; }
		}

		//******************************************************************
		/// <summary>
		/// Max number of records to return, defaults to zero (no limit)
		/// </summary>
		//******************************************************************
		public int MaxRecords
		{
			get { return _maxRecords; }
			set { _maxRecords = value; }
		}

		//******************************************************************
		/// <summary>
		/// Number of records to return outside start/end range. If MaxRecords is > 0, Extra is
		/// deducted from MaxRecords (meaning Extra should be in [0..MaxRecords]). Defaults to
		/// zero.
		/// </summary>
		//******************************************************************
		public int ExtraRecords
		{
			get { return _extraRecords; }
			set { _extraRecords = value; }
		}
		
		//******************************************************************
		/// <summary>
		/// Sort order of results, either Ascending (by symbol/timestamp) or 
		/// Descending (by sequence), defaults to Ascending.
		/// </summary>
		//******************************************************************
		public SortOrder SortOrder
		{
			get { return _sortOrder; }
			set { _sortOrder = value; }
		}

		//******************************************************************
		/// <summary>
		/// This parameter causes the results to be returned in batches when a callback
		/// event (i.e. NewRecord) is triggered. The units defaults to BatchUnits.Records,
		/// and the unit size defaults to zero indicating all results are returned at once.
		/// When used, records in the NewRecordEventArgs.Records field may vary depending
		/// on the batch size. 
		/// 
		/// When interested in narrowing the results to a specific symbol, be sure to check
		/// the NewRecordEventArgs.Symbol property.
		/// 
		/// When interested in gaining access to actual trades or quotes, be sure to check the 
		/// NewRecordEventArgs.Type property.
		/// 
		/// The batch size must be > 0 and is only used for NewRecord events (i.e. when download
		/// format is Event, Csv, String... otherwise it is ignored for IList&lt;IRecord&gt;).
		/// 
		/// To clarify: when interested in a callback for each and every record received, set the
		/// BatchSize to 0 (the default), and your callback will be called for every new record.
		/// If you set the BatchSize to 1, again your callback will be called for every new record,
		/// the only difference is that the records property will contain a list of at most 1 record.
		/// </summary>
		//******************************************************************
		public int BatchSize
		{
			get { return _batchSize; }
			set { _batchSize = value; }
		}

		//******************************************************************
		/// <summary>
		/// This parameter allows the BatchSize to be interpretted as a time unit. For example,
		/// when TimeUnits is BatchUnits.Seconds, BatchSize will indicate the number of seconds
		/// to gather records before forwarding to the client.
		/// </summary>
		//******************************************************************
		public BatchUnits BatchUnits
		{
			get { return _batchUnits; }
			set { _batchUnits = value; }
		}

		//******************************************************************
		/// <summary>
		/// Format of the records found in the NewRecord event when running synchronous Response()
		/// or - when asynchronous BeginResponse()... records in the NewRecordEventArgs.Records field
		/// will be: Event:IRecord, Binary:BinRecord, String:StrRecord, Csv:string. 
		/// </summary>
		//******************************************************************
		public DownloadFormat DownloadFormat
		{
			get { return _downloadFormat; }
			set { _downloadFormat = value; }
		}

		//******************************************************************
		/// <summary>
		/// Timeout (in seconds) to wait for a response from the server, defaults to 30 seconds.
		/// </summary>
		//******************************************************************
		public ushort Timeout
		{
			get { return _timeout; }
			set { _timeout = value; }
		}

		//******************************************************************
		/// <summary>
		/// Maintain web request connection, defaults to false.  When used in a high transaction
		/// request environment, setting KeepAlive to false can prevent exhaustion of available
		/// http connections.
		/// </summary>
		//******************************************************************
		public bool KeepAlive
		{
			get { return _keepAlive; }
			set { _keepAlive = value; }
		}

		//******************************************************************
		/// <summary>
		/// Use GZip to compress incoming transfers (server support dependent)
		/// </summary>
		//******************************************************************
		public bool GZip
		{
			get { return _gzip; }
			set { _gzip = value; }
		}

		//******************************************************************
		/// <summary>
		/// Use Deflate to compress incoming transfers (server support dependent)
		/// </summary>
		//******************************************************************
		public bool Deflate
		{
			get { return _deflate; }
			set { _deflate = value; }
		}

		//******************************************************************
		/// <summary>
		/// Send OutputBufferSize header if specified (server support dependent)
		/// </summary>
		//******************************************************************
		public uint ServerBufferSize
		{
			get { return _serverBufferSize; }
			set { _serverBufferSize = value; }
		}

		//******************************************************************
		/// <summary>
		/// Gets this object's property collection
		/// </summary>
		//******************************************************************
		public IProperyCollection Properties
		{
			get { return ( this as IProperyCollection ); }
		}

		//******************************************************************
		/// <summary>
		/// Gets the current status of the request thread when using asynchronous responses
		/// </summary>
		//******************************************************************
		public RequestStatus Status
		{
			get { return _status; }
		}

		//******************************************************************
		/// <summary>
		/// Gets the asynchronous error message when Status is RequestStatus.Error
		/// </summary>
		//******************************************************************
		public string ErrorMessage
		{
			get { return _errorMessage; }
		}

		//******************************************************************
		/// <summary>
		/// Gets the query string that will be sent in a synchronous or
		/// asynchronous request.
		/// </summary>
		//******************************************************************
		public string QueryString
		{
			get { return GetQueryString( ); }
		}

		//******************************************************************
		/// <summary>
		/// Internal boolean indicating if timestamps should be adjusted for equity symbols
		/// </summary>
		//******************************************************************
		protected virtual bool AdjustTimestamps
		{
			get
			{
				bool result = false;
				try
				{
					// Adjustment needs both NormalizeTimestamps and symbols that are all equities.
					if ( _normalizeTimestamps )
						result = IsEquity;
				}
				catch
				{

				}
				return ( result );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal test to see if symbol (or symbols if comma delimited) are equities
		/// </summary>
		//******************************************************************
		protected virtual bool IsEquity
		{
			get
			{
				bool result = false;
				try
				{
					string s = _symbol;
					string[] split = s.Split( new char[] { ',' } );
					// A single symbol uses its own test, and a comma list counts as equity only
					// when every entry is one. Any exception, such as from a null symbol, yields
					// false.
					if ( split.Length == 1 )
					{
						Symbol sym = new Symbol( _symbol );
						result = sym.IsEquity;
					}
					else if ( split.Length > 1 )
					{
						bool anyPass = true;
						foreach ( string part in split )
						{
							Symbol sym = new Symbol( part );
							if ( !sym.IsEquity )
							{
								anyPass = false;
								break;
							}
						}
						result = anyPass;
					}
				}
				catch
				{

				}
				return ( result );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal test to see if symbol/timestamp should be adjusted
		/// to compensate for anamoly at close of 4pm ET equity exchanges.
		/// </summary>
		//******************************************************************
		protected virtual bool AdjustSymbolTimestamps( string symbol )
		{
			bool result = false;
			try
			{
				if ( _normalizeTimestamps )
					result = IsSymbolEquity( symbol );
			}
			catch
			{

			}
			return ( result );
		}

		//******************************************************************
		/// <summary>
		/// Internal test for a symbol (could be continuous) being an equity
		/// </summary>
		//******************************************************************
		private bool IsSymbolEquity( string symbol )
		{
			bool result = false;
			try
			{
				Symbol sym = new Symbol( symbol );
				result = sym.IsEquity;
			}
			catch
			{

			}
			return ( result );
		}

		//******************************************************************
		/// <summary>
		/// Properties accessor with case insentive labels: NormalizeTimestamps
		/// 
		/// NormalizeTimestamps (default: false) causes the 1am/2am timestamps to
		/// be adjusted to 12am/1am respectively.
		/// </summary>
		//******************************************************************
		object IProperyCollection.this[ string property ]
		{
			get
			{
				object result = null;
				// Keys are trimmed and matched case-insensitively, and any other key throws.
				string p = property.Trim( ).ToLower( );
				switch ( p )
				{
					case "normalizetimestamps":
						result = _normalizeTimestamps;
						break;

					default:
						throw new Exception( "Invalid property" );
				}
				return ( result );
			}

			set
			{
				// Any value other than no, false or 0, in any case, turns the option on, so "yes",
				// "True" and "1" all enable it. A null value throws on ToString.
				string v = value.ToString( ).ToLower( );
				string p = property.Trim( ).ToLower( );
				switch ( p )
				{
					case "normalizetimestamps":
						_normalizeTimestamps = !( ( v == "no" || v == "false" || v == "0" ) );
						break;

					default:
						throw new Exception( "Invalid property" );
				}
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to set the request status
		/// </summary>
		/// <param name="status">New status for the request</param>
		//******************************************************************
		protected virtual void SetStatus( RequestStatus status )
		{
			// Setting the same status again raises no event.
			if ( _status != status )
			{
				// Any status other than Error clears the message, so ErrorMessage is non-empty
				// only while Status is Error.
				if ( status != RequestStatus.Error )
					_errorMessage = "";

				RequestStatus old = _status;

				// Leaving Canceling by any route turns off the pending cancel timeout so it does
				// not later override the new status.
				if ( old == RequestStatus.Canceling && _cancelTimer != null )
					_cancelTimer.Change( -1, -1 );				// turn off the timer

				_status = status;

				StatusChangeEventArgs e = new StatusChangeEventArgs( old, status );

				OnStatusChange( e );

				// A StatusChange handler may set Cancel to stop the request. The final statuses
				// Canceled, Error and Successful ignore it.
				if ( status != RequestStatus.Canceled &&
					status != RequestStatus.Error &&
					status != RequestStatus.Successful &&
					e.Cancel )
				{
					SetStatus( RequestStatus.Canceled );
				}
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to set the error status and error message
		/// </summary>
		/// <param name="message">Error message to be passed along with status</param>
		//******************************************************************
		protected virtual void SetErrorStatus( string message )
		{
			// Only the first error is kept, and later errors neither replace the message nor raise
			// another event.
			if ( _status != RequestStatus.Error )
			{
				_errorMessage = message;
				SetStatus( RequestStatus.Error );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to save the callers thread culture info - necessary
		/// when we change culture info and have to restore for local processess.
		/// </summary>
		//******************************************************************
		protected virtual void SaveThreadCultureInfo( )
		{
			_savedLocalCultureInfo = Thread.CurrentThread.CurrentCulture;
		}

		//******************************************************************
		/// <summary>
		/// Internal method to change culture info in current thread 
		/// (i.e. for independent or local processing)
		/// </summary>
		/// <param name="culture">Culture string (en-US, de-DE, etc.)</param>
		/// <param name="saveCurrent">Flag to first SaveThreadCultureInfo()</param>
		//******************************************************************
		protected virtual void SetThreadCultureInfo( string culture, bool saveCurrent )
		{
			try
			{
				if ( saveCurrent )
					SaveThreadCultureInfo( );

				Thread.CurrentThread.CurrentCulture = new CultureInfo( culture );
			}
			catch ( Exception ex )
			{
				throw new Exception( "Error setting culture info to '" + culture +
					"' in current thread", ex );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to restore saved culture info back to current thread
		/// </summary>
		//******************************************************************
		protected virtual void RestoreThreadCultureInfo( )
		{
			try
			{
				// Expects a culture saved earlier, as SetThreadCultureInfo does when saveCurrent
				// is true.
				Thread.CurrentThread.CurrentCulture = _savedLocalCultureInfo;
			}
			catch ( Exception ex )
			{
				throw new Exception( "Error restoring culture info to '" +
					( _savedLocalCultureInfo == null ? "NULL" : _savedLocalCultureInfo.Name ) +
						"' in current thread", ex );
			}
		}

		//******************************************************************
		/// <summary>
		/// Virtual method, derived classes may override to build the
		/// querystring based on the current properties.
		/// </summary>
		//******************************************************************
		protected virtual string GetQueryString()
		{
			return ( string.Empty );
		}

		//******************************************************************
		/// <summary>
		/// Internal method to excute asynchronous http(s) request
		/// </summary>
		/// <param name="url">querystring to append to uri</param>
		//******************************************************************
		protected virtual void ExecuteAsyncRequest( string url )
		{
			HttpWebRequest queryRequest = ( HttpWebRequest )WebRequest.Create( url );

			// Timeout is a ushort, so the largest value is 65,535 s, or 65,535,000 ms, which fits
			// the int property.
			queryRequest.Timeout = _timeout * 1000;		// *1000 to convert to milliseconds
			queryRequest.KeepAlive = _keepAlive;

			string acceptedEncodings = "";
			// With both options on, the header value is "gzip,deflate".
			if ( _gzip )
				acceptedEncodings += ( acceptedEncodings.Length > 0 ? ",gzip" : "gzip" );
			if ( _deflate )
				acceptedEncodings += ( acceptedEncodings.Length > 0 ? ",deflate" : "deflate" );

			if ( acceptedEncodings.Length > 0 )
				queryRequest.Headers.Add( HttpRequestHeader.AcceptEncoding, acceptedEncodings );

			// This header is sent only when the size is non-zero.
			if ( _serverBufferSize > 0 )
				queryRequest.Headers.Add( "OutputBufferSize", _serverBufferSize.ToString( ) );

			_state = new HttpState( queryRequest );
			// Drops any partial line left by an earlier request so it is not prepended to this
			// one.
			_responseBuffer = null;

			// CancelAsyncRequest takes the same lock, so it cannot abort the request while
			// BeginGetResponse is still being issued.
			lock ( _state )
			{
				_state.Request.BeginGetResponse( new AsyncCallback( OnAsyncRequestCallback ), _state );
			}
		}

		//******************************************************************
		/// <summary>
		/// Optional, derived classes may implement to handle asynchronous
		/// response specific processing immediately after read has completed.
		/// The base class will trigger NewRecord immediately afterward, based on
		/// records being added to internal response queue.
		/// </summary>
		//******************************************************************
		protected virtual void ProcessAsyncResponse()
		{

		}

		//******************************************************************
		/// <summary>
		/// Internal event triggered when timeout expires and no response is received
		/// from Server after cancel request.
		/// </summary>
		/// <param name="state">State object (not used)</param>
		//******************************************************************
		protected void OnCancelTimeout( object state )
		{
			lock ( this )
			{
				// Runs on a timer thread. The lock on this keeps it from interleaving with the
				// read callbacks, and a request already Canceled is left alone.
				if ( _status != RequestStatus.Canceled )
				{
					SetStatus( RequestStatus.Canceled );

					if ( Connection.TraceInfo )
						Trace.TraceInformation( "Cancel timeout expired: query terminated" );
				}
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to cancel an asynchronous exection between calls
		/// to BeginResponse() and EndResponse().
		/// </summary>
		//******************************************************************
		protected virtual void CancelAsyncRequest()
		{
			lock ( this )
			{
				// There is nothing to cancel before a request exists, or once it has succeeded or
				// is already being canceled.
				if ( _state != null &&
					_status != RequestStatus.Canceled &&
					_status != RequestStatus.Canceling &&
					_status != RequestStatus.Successful )
				{
					try
					{
						lock ( _state )
						{
							// The prior status is read before switching to Canceling because it
							// decides which path below is taken.
							RequestStatus state = _status;

							// trigger it before... since it can take awhile... we have to wait
							// for a POST event in the thread to fire on the abort wait event

							SetStatus( RequestStatus.Canceling );

							// One-shot timer: if nothing reaches Canceled within 5000 ms,
							// OnCancelTimeout forces it.
							_cancelTimer = new Timer( OnCancelTimeout, null, 5000, -1 );

							if ( _state.Request != null )
							{
								// OnReadCallback checks this flag, closes the stream and completes
								// the cancel on its next read.
								_state.Cancel = true;

								/// All producers have been aborted, we just need to wait (for
								/// a very short while) to empty the queue... which will then
								/// terminate the consumer thread. 

								if ( state == RequestStatus.Receiving )
								{
									if ( Connection.TraceInfo )
										Trace.TraceInformation( "Canceling request while receiving data..." );

									// stop the existing HTTP/S feeding the queue
									// wait for end-of-stream (which will set the wait-event)
									_cancelEvent.Set( );
								}
								else if ( state == RequestStatus.ResponseComplete )
								{
									if ( Connection.TraceInfo )
										Trace.TraceInformation(
											"Canceling request while processing response..." );

									// stop everything... basically user is not interested in the response
									_cancelEvent.Set( );
									// All data has already been read, so the queue is dropped and
									// the status goes straight to Canceled, skipping the remaining
									// parsing.
									_responseQueue.Clear( );
									
									SetStatus( RequestStatus.Canceled );
								}
								else
								{
									if ( Connection.TraceInfo )
										Trace.TraceInformation(
											"Canceling request while waiting for server response..." );

									// Just abort it outright
									_state.Request.Abort( );
									// Abort completes the pending response callback, which sees
									// Canceling and sets Canceled without reading.
									if ( _state.Response != null )
										_state.Response.Close( );
								}
							}
						}
					}
					catch ( Exception ex )
					{
						if ( Connection.TraceErrors )
							Trace.TraceError( "Error canceling HttpStream: {0}", ex.Message );
					}
				}
			}
		}

		//******************************************************************
		/// <summary>
		/// Cancels request thread for the current asynchronous request or the next 
		/// one if queued immediately after success... 
		/// </summary>
		//******************************************************************
		public virtual void Cancel()
		{
			// Note: BeginCancel could be implemented to simulate asynchronous requests
			// by wrapping this abort with a separate thread.

			CancelAsyncRequest( );
		}

		//******************************************************************
		/// <summary>
		/// Internal async response callback
		/// </summary>
		/// <param name="ar">IAsyncResult implemented with HttpState</param>
		//******************************************************************
		protected virtual void OnAsyncRequestCallback( IAsyncResult ar )
		{
			try
			{
				lock ( this )
				{
					if ( _status != RequestStatus.Canceled )
					{
						// The first response from the server moves Executing to Receiving.
						if ( RequestStatus.Executing == _status )
							SetStatus( RequestStatus.Receiving );

						// A cancel that arrived while waiting for the server ends here as
						// Canceled, without reading the response.
						if ( RequestStatus.Canceling != _status )
						{
							HttpState state = ( HttpState )ar.AsyncState;
							state.Response = ( HttpWebResponse )state.Request.EndGetResponse( ar );
							state.Stream = state.Response.GetResponseStream( );

							// The server's Content-Encoding, not the encodings that were
							// requested, decides which decompressor wraps the stream.
							if ( state.Response.ContentEncoding.ToLower( ).Contains( "gzip" ) )
								state.Stream = new GZipStream( state.Stream, CompressionMode.Decompress );
							else if ( state.Response.ContentEncoding.ToLower( ).Contains( "deflate" ) )
								state.Stream = new DeflateStream( state.Stream, CompressionMode.Decompress );

							// Events and queue are reset before the consumer thread starts and
							// before the first read can post, so nothing left from an earlier
							// request is serviced.
							_cancelEvent.Reset( );
							_responseEvent.Reset( );
							_responseQueue.Clear( );

							_responseThread = new Thread( ServiceResponseEvents );
							_responseThread.IsBackground = true;		// so Main(thread) exits cleanly if called
							_responseThread.Start( );

							// Store state in encompassing 'synchronous' context's instance
							state.Buffer = new byte[ 0x00010000 ];

							// Begin request
							state.Stream.BeginRead(
								state.Buffer, 0, state.Buffer.Length,
									new AsyncCallback( OnReadCallback ), state );
						}
						else
						{
							SetStatus( RequestStatus.Canceled );
						}
					}
				}
			}
			catch ( Exception ex )
			{
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error getting response from web query to server: {0}", ex.Message );

				SetErrorStatus( ex.Message );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal async read callback which queues responses and sets response
		/// event to trigger consumer.
		/// </summary>
		/// <param name="ar">IAsyncResult implemented with HttpState</param>
		//******************************************************************
		protected virtual void OnReadCallback( IAsyncResult ar )
		{
			try
			{
				lock ( this )
				{
					if ( RequestStatus.Canceled != _status )
					{
						HttpState state = ( HttpState )ar.AsyncState;

						// The lock on this is taken before the lock on the state, the same order
						// CancelAsyncRequest uses. Reversing it in either place would let the two
						// wait on each other.
						lock ( state )
						{
							if ( !state.Cancel &&
								RequestStatus.Canceling != _status )
							{
								int bytes = state.Stream.EndRead( ar );
								if ( bytes > 0 )
								{
									// The read buffer is reused by the next BeginRead, so each
									// chunk is copied into its own array before it is queued to
									// the consumer thread.
									byte[] buf = new byte[ bytes ];
									Array.Copy( state.Buffer, buf, bytes );

									// capture last byte processed, so...
									state.LastByte = buf[ bytes - 1 ];
									PostResponse( buf );

									state.Stream.BeginRead(
										state.Buffer, 0, state.Buffer.Length,
											new AsyncCallback( OnReadCallback ), state );
								}
								else
								{
									// A zero-byte read ends the stream only if the last byte
									// received was an LF (10) or LastByteRetries has reached zero.
									if ( 10 == state.LastByte || 0 == state.LastByteRetries )
									{
										if ( RequestStatus.Receiving == _status )
											SetStatus( RequestStatus.ResponseComplete );

										// A null entry is the end-of-stream marker. The consumer
										// processes it and then leaves its loop.
										PostResponse( null );

										try
										{
											state.Response.Close( );
											state.Stream.Close( );
										}
										catch
										{

										}
									}
									else
									{
										// For some reason either the Stream is reporting EOS
										// without the proper last-byte-of-file we wait a short
										// period and then attempt to read again...

										state.LastByteRetries--;
										Thread.Sleep( 10 );

										// and read for what should be there...
										state.Stream.BeginRead(
											state.Buffer,
												0, state.Buffer.Length,
													new AsyncCallback( OnReadCallback ), state );
									}
								}
							}
							else
							{
								// Cancel set state.Cancel or the status is Canceling, so the
								// stream is closed here and the request ends as Canceled instead
								// of reading further.
								state.Response.Close( );
								state.Stream.Close( );

								SetStatus( RequestStatus.Canceled );
							}
						}
					}
				}
			}
			catch ( EndOfStreamException ex )
			{
				// Handled like a normal end of stream: queued data is still processed, and the
				// null marker releases the consumer.
				if ( Connection.TraceWarnings )
					Trace.TraceWarning( "Unexpected end of stream found: {0}", ex.Message );

				if ( RequestStatus.Receiving == _status )
					SetStatus( RequestStatus.ResponseComplete );

				PostResponse( null );
			}
			catch ( WebException ex )
			{
				// Abort() during a cancel shows up here as RequestCanceled and is reported as a
				// cancel, not an error.
				if ( ex.Status == WebExceptionStatus.RequestCanceled )
				{
					SetStatus( RequestStatus.Canceled );
				}
				else
				{
					if ( Connection.TraceErrors )
						Trace.TraceError( "Error reading response from web query: {0}", ex.Message );

					SetStatus( RequestStatus.Error );
				}
			}
			catch ( InvalidOperationException ex )
			{
				// this occurs when ar.EndRead called when stream is closed/terminated
				// and all buffers have been processed.
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error reading response from web query: {0}", ex.Message );
			}
			catch ( Exception ex )
			{
				// For any other failure the response is closed and the error recorded. The cancel
				// event is set so the consumer thread exits instead of waiting for data that will
				// not come.
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error getting response from web query to server: {0}", ex.Message );

				( ( HttpState )ar.AsyncState ).Response.Close( );
				SetErrorStatus( ex.Message );
				_cancelEvent.Set( );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method which posts data received from server to response queue
		/// with response event which services the queue for processing.
		/// </summary>
		/// <param name="buf">Buffered data to queue</param>
		//******************************************************************
		protected void PostResponse( byte[] buf )
		{
			lock ( _responseQueue )
			{
				// Nothing is queued once the request is Canceled. A null buffer is queued as the
				// end-of-stream marker but does not replace _lastpacket.
				if ( _status != RequestStatus.Canceled )
				{
					if ( buf != null )
						_lastpacket = buf;

					_responseQueue.Enqueue( buf );
					_responseEvent.Set( );				// service the response queue...
				}
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal background thread method for asynchronous responses
		/// </summary>
		//******************************************************************
		public void ServiceResponseEvents()
		{
			bool abort = false;
			// The response event sits at index 0 because WaitAny reports the lowest signalled
			// index. Pending buffers are therefore serviced, or dropped while canceling, before a
			// set cancel event ends the loop.
			WaitHandle[] waiters = new WaitHandle[ 2 ]
				{
					_responseEvent,		// index 0, service the responses
					_cancelEvent		// index 1, abort the queueing
				};

			while ( !abort )
			{
				// This runs on the background thread started for each response. It exits after the
				// end-of-stream marker is processed or once the cancel event is set.
				int index = WaitHandle.WaitAny( waiters );

				switch ( index )
				{
					case WaitHandle.WaitTimeout:		// not expected or used
						break;

					case 1:							// _cancelEvent
						abort = true;
						break;

					case 0:							// _responseEvent
						abort = ServiceResponseQueue( );
						break;
				}
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to remove the next response from the response queue
		/// and generate any necessary NewRecord callbacks from base or derived classes.
		/// </summary>
		//******************************************************************
		public bool ServiceResponseQueue()
		{
			bool result = false;
			byte[] buf = null;
			bool dequeued = false;

			lock ( _responseQueue )
			{
				// The manual-reset event stays signalled while buffers remain, so each wake takes
				// one buffer and the loop returns at once. The event is reset only when the queue
				// is empty.
				switch ( _responseQueue.Count )
				{
					case 0:
						_responseEvent.Reset( );		// nothing to service...
						break;

					default:
						// While canceling or canceled, queued buffers are discarded rather than
						// parsed.
						if ( RequestStatus.Canceled != _status && RequestStatus.Canceling != _status )
						{
							buf = _responseQueue.Dequeue( );
							dequeued = true;
						}
						else
						{
							_responseQueue.Clear( );
							_responseEvent.Reset( );		// nothing to service...
						}
						break;
				}
			}

			if ( dequeued )
			{
				// Runs outside the queue lock so read callbacks can keep posting while records are
				// parsed and events raised.
				ProcessResponseBuffer( buf );
				result = ( buf == null );	// when null EOS was queued
			}

			return ( result );
		}

		//******************************************************************
		/// <summary>
		/// Debug: not processing... just logging
		/// </summary>
		//******************************************************************
		protected string BytesToString( byte[] buf )
		{
			string result = "NULL";

			if ( buf != null )
			{
				try
				{
					result = Encoding.ASCII.GetString( buf );
					result = result.Replace( "\n", "<LF>" );
				}
				catch
				{
					result = "ERROR";
				}
			}

			return ( result );
		}

		//******************************************************************
		/// <summary>
		/// Internal method to process the current response buffers which may contain
		/// a partial line in this read packet, in which case we use the later read
		/// to complete the line (hence the need for buffering).
		/// </summary>
		/// <param name="buf">Buffer received.. null indicates EOS</param>
		//******************************************************************
		protected void ProcessResponseBuffer( byte[] buf )
		{
			if ( buf != null )
			{
				// find the last possible complete record (LF-delimited)
				int index = Array.LastIndexOf<byte>( buf, 0x0a, buf.Length - 1 );

				// With no LF in this read, index becomes the buffer length, so the whole read
				// joins the pending partial line and nothing is processed yet.
				if ( index < 0 )
					index = buf.Length;

				// get length of complete bufferred data
				int len = ( index < buf.Length ? index + 1 : index );

				// Worked example: a 10-byte read whose last LF is at offset 6 gives len 7. Bytes 0
				// to 6 are appended to any carried partial line and processed, and bytes 7 to 9
				// are carried to the next read.
				if ( _responseBuffer != null )
				{
					// combine existing with new partial
					byte[] temp = new byte[ _responseBuffer.Length + len ];

					Buffer.BlockCopy( _responseBuffer, 0, temp, 0, _responseBuffer.Length );
					Buffer.BlockCopy( buf, 0, temp, _responseBuffer.Length, len );

					_responseBuffer = temp;
				}
				else
				{
					// just use partial..
					byte[] temp = new byte[ len ];
					Buffer.BlockCopy( buf, 0, temp, 0, len );

					_responseBuffer = temp;
				}

				// Only a read that held an LF gives a complete line to hand on, and the pending
				// buffer then ends exactly at that LF.
				if ( index < buf.Length )
				{
					// save the remaining partial buffered for next response
					// save any left over... for next response

					SetThreadCultureInfo( "en-US", true );		// for data parsing consistency
					
					// Parsing runs under en-US and the caller's culture is put back afterwards.
					// OnNewRecord switches to the caller's culture around each handler, so derived
					// parsing and client handlers each see their own culture.
					ProcessAsyncResponse( _responseBuffer, _responseBuffer.Length );

					RestoreThreadCultureInfo( );

					// An LF as the final byte leaves nothing to carry, so the pending buffer is
					// cleared.
					if ( index < buf.Length - 1 )
					{
						// we have queued up partial bytes
						_responseBuffer = new byte[ buf.Length - index - 1 ];
						Buffer.BlockCopy(
							buf, index + 1, _responseBuffer, 0, buf.Length - index - 1 );
					}
					else
					{
						_responseBuffer = null;
					}
				}
			}
			else
			{
				// send buffer or empty string (depends on condition)
				if ( _responseBuffer != null )
				{
					// if buffer contains LF
					if ( Array.LastIndexOf<byte>(
						_responseBuffer, 0x0a, _responseBuffer.Length - 1 ) > 0 )
					{
						// At end of stream, a remaining line is passed on if it holds an LF past
						// its first byte or the word "error" in any case. Anything else is traced
						// and dropped.
						ProcessAsyncResponse( _responseBuffer, _responseBuffer.Length );
					}
					else
					{
						// if buffer contains "error" text, we must process...
						if ( Encoding.ASCII.GetString( _responseBuffer ).ToLower( ).Contains( "error" ) )
						{
							ProcessAsyncResponse( _responseBuffer, _responseBuffer.Length );
						}
						else
						{
							Trace.TraceWarning(
								"Discarded data: {0}",
								BytesToString( _responseBuffer ) );
						}
					}

					// Cleared so these bytes are never prepended to data that comes later.
					_responseBuffer = null;
				}

				// always notify with (client required) EOS
				ProcessAsyncResponse( null, 0 );
			}

			return;
		}

		//******************************************************************
		/// <summary>
		/// Optional, derived classes may implement to handle asynchronous
		/// response specific processing as the last thing before exitting
		/// the async queue thread.
		/// </summary>
		//******************************************************************
		protected virtual void ProcessAsyncResponse( byte[] buf, int size )
		{

		}

		//******************************************************************
		/// <summary>
		/// Derived classes may override to process a new record based on whatever
		/// criteria is set... event argument will contain single record or some
		/// list based on channel property. Use this to optimize data processing
		/// before raising the event.
		/// </summary>
		/// <param name="record">New record for return</param>
		//******************************************************************
		protected virtual void ProcessNewRecord( IRecord record )
		{
			try
			{
				NewRecordEventArgs e = null;

				// With no request state, or a BatchSize of zero or less, each record is sent alone
				// and a null record raises nothing.
				if ( _state != null && _batchSize > 0 )		// 0 results in generating event for every single record/char recv'd
				{
					// The first record of a batch starts the pending event args held in the
					// request state.
					if ( _state.EventArgs == null )
					{
						if ( record != null )
						{
							List<IRecord> newrecords = new List<IRecord>( );
							newrecords.Add( record );

							_state.EventArgs = new NewRecordEventArgs( newrecords );
						}
					}
					else
					{
						bool generateEvent = false;

						List<IRecord> records = _state.EventArgs.Records;

						if ( record != null )
						{
							IRecord first = ( records.Count > 0 ? records[ 0 ] : null );
							// Each new record first decides whether the pending batch is sent, and
							// then it starts or joins the following batch.
							switch ( _batchUnits )
							{
								case velroria.Historical.Client.BatchUnits.Records:
									// With BatchSize 3, records 1 to 3 are held. Record 4 sends
									// those three and starts a new batch with itself.
									generateEvent = ( records.Count >= _batchSize );
									break;

								case velroria.Historical.Client.BatchUnits.Seconds:
									{
										DateTime ts = first.Timestamp;
										// Time units are measured from the first pending record,
										// truncated to the unit. With BatchSize 5 in seconds and a
										// first record at 10:00:05.7, the base is 10:00:05, so a
										// record at 10:00:10.0 sends the batch. Math.Abs lets the
										// same test work on descending timestamps.
										DateTime dt = new DateTime( ts.Year, ts.Month, ts.Day, ts.Hour, ts.Minute, ts.Second );
										generateEvent = _batchSize <= Math.Abs( record.Timestamp.Subtract( dt ).TotalSeconds );
									}
									break;

								case velroria.Historical.Client.BatchUnits.Minutes:
									{
										DateTime ts = first.Timestamp;
										DateTime dt = new DateTime( ts.Year, ts.Month, ts.Day, ts.Hour, ts.Minute, 0 );
										generateEvent = _batchSize <= Math.Abs( record.Timestamp.Subtract( dt ).TotalMinutes );
									}
									break;

								case velroria.Historical.Client.BatchUnits.Hours:
									{
										DateTime ts = first.Timestamp;
										DateTime dt = new DateTime( ts.Year, ts.Month, ts.Day, ts.Hour, 0, 0 );
										generateEvent = _batchSize <= Math.Abs( record.Timestamp.Subtract( dt ).TotalHours );
									}
									break;

								case velroria.Historical.Client.BatchUnits.Days:
									{
										DateTime ts = first.Timestamp;
										DateTime dt = new DateTime( ts.Year, ts.Month, ts.Day );
										generateEvent = _batchSize <= Math.Abs( record.Timestamp.Subtract( dt ).TotalDays );
									}
									break;
							}
						}
						else
						{
							// A null record marks the end of data: whatever is pending is sent and
							// the pending args are cleared.
							generateEvent = true;
						}

						if ( generateEvent )
						{
							e = _state.EventArgs;

							if ( record != null )
							{
								records = new List<IRecord>( );
								_state.EventArgs = new NewRecordEventArgs( records );
							}
							else
							{
								_state.EventArgs = null;
							}
						}

						if ( record != null )
							records.Add( record );
					}
				}
				else if ( record != null )		// we've enough to generate event, load it up ...
				{
					List<IRecord> records = new List<IRecord>( );
					records.Add( record );

					e = new NewRecordEventArgs( records );
				}

				if ( e != null )
				{
					OnNewRecord( e );

					// A handler that sets Cancel stops the request. Exceptions here, including
					// those from handlers, are only traced and do not reach the caller.
					if ( e.Cancel )
						SetStatus( RequestStatus.Canceled );
				}
			}
			catch ( Exception ex )
			{
				if ( Connection.TraceErrors )
					Trace.TraceError( "Error processing new record: {0}", ex.Message );
			}
		}

		//******************************************************************
		/// <summary>
		/// Internal method to validate parameters and build the url querystring
		/// based on supplied arguments, configuration options, and internal properties.
		/// 
		/// Username/Password supplied in method arguments always take prescendence.
		/// If not supplied, internal properties are used, and if those are not
		/// set, Connection static fields are used.
		/// </summary>
		/// <param name="server">Url server hosting Historical.aspx handler</param>
		/// <returns>fully qualified url with querystring</returns>
		//******************************************************************
		protected virtual string BuildUrl( string server, string username, string password )
		{
			string start = "";
			// MinValue and MaxValue mean the bound is unset, so it is left out of the query.
			if ( _start != DateTime.MinValue )
			{
				DateTime dt = _start;
				// With adjustment on, both bounds are sent one hour later, so a start at midnight
				// goes out with time part 010000 in the yyyyMMddHHmmss field.
				if ( AdjustTimestamps )
					dt = dt.AddHours( 1 );

				start = "&start=" + dt.ToString( "yyyyMMddHHmmss" );
			}

			string end = "";
			if ( _end != DateTime.MaxValue )
			{
				DateTime dt = _end;
				if ( AdjustTimestamps )
					dt = dt.AddHours( 1 );

				end = "&end=" + dt.ToString( "yyyyMMddHHmmss" );
			}

			string max = "";
			// Zero or negative limits are left out of the query.
			if ( _maxRecords > 0 )
				max = "&maxrecords=" + _maxRecords.ToString( );

			string extra = "";
			if ( _extraRecords > 0 )
				extra = "&extrarecords=" + _extraRecords.ToString( );

			string format = "&format=" + _downloadFormat.ToString().ToLower();

			// Order is sent only when it is not Ascending.
			string order = ( _sortOrder != velroria.Historical.Client.SortOrder.Ascending ? 
				"&order=" + _sortOrder.ToString( ).ToLower( ) : "" );

			// Username, password and symbol are escaped, so each comma in a symbol list is sent as
			// %2C. Parameters follow a fixed order, ending with format.
			string url = string.Format( "{0}?username={1}&password={2}&symbol={3}{4}{5}{6}{7}{8}{9}",
				server, Uri.EscapeDataString( username ), Uri.EscapeDataString( password ), Uri.EscapeDataString( _symbol ), start, end, max, extra, order, format );

			return ( url );
		}

		//******************************************************************
		/// <summary>
		/// Resolves server string supplied into fully qualified url up to handler
		/// assumed to be "Historical.aspx"
		/// </summary>
		/// <param name="server">Server/handler string passed in by user</param>
		/// <returns>Resolved server string</returns>
		//******************************************************************
		protected virtual string ResolveServer( string server, string defaultApp, string defaultHandler )
		{
			// An empty server falls back to Connection.PrimaryHistoricalServer and then to a
			// built-in default URL.
			if ( string.IsNullOrEmpty( server ) )
				server = Connection.PrimaryHistoricalServer;

			if ( string.IsNullOrEmpty( server ) )
			{
				server = "http://history.example/" + defaultApp + "/" + defaultHandler;
			}
			else
			{
				if ( !server.StartsWith( "http://" ) && !server.StartsWith( "https://" ) )
					server = "http://" + server;

				if ( !server.EndsWith( defaultHandler ) )
				{
					if ( !server.EndsWith( "/" ) )
						server += "/";

					server += defaultHandler;
				}
			}

			return ( server );
		}

		//******************************************************************
		/// <summary>
		/// Validates all parameters for minimum set required... username,password,symbol
		/// and server... then calls BuildUrl() to build the request querystring.
		/// </summary>
		/// <param name="server">Url host with handler path</param>
		/// <returns>Fully qualified query string containing all parameters</returns>
		//******************************************************************
		protected virtual string ValidateParameters( string server )
		{
			string username = _username;
			string password = "";

			// Credentials are taken as a pair. With no request username, both username and
			// password come from Connection, so a request password is never combined with the
			// Connection username.
			if ( string.IsNullOrEmpty( username ) )
			{
				username = Connection.Username;
				password = Connection.Password;
			}
			else
			{
				password = _password;
				if ( string.IsNullOrEmpty( server ) )
					server = _server;
			}

			// Username, password, server and symbol must all be non-empty, and the first one
			// missing throws.
			if ( string.IsNullOrEmpty( username ) )
				throw new Exception( "A valid username is required" );

			if ( string.IsNullOrEmpty( password ) )
				throw new Exception( "A valid password is required" );

			if ( string.IsNullOrEmpty( server ) )
				throw new Exception( "A valid server is required" );

			if ( string.IsNullOrEmpty( _symbol ) )
				throw new Exception( "A valid symbol is required" );

			string url = BuildUrl( server, username, password );

			return (url);
		}

		//******************************************************************
		/// <summary>
		/// Opens a synchronous web request to the server which can be read synchronously
		/// and returned as a string.
		/// </summary>
		/// <param name="url">Server handler with query string</param>
		/// <returns>Response from server</returns>
		//******************************************************************
		protected string GetWebResponse( string url )
		{
			HttpWebRequest queryRequest = ( HttpWebRequest )WebRequest.Create( url );

			queryRequest.Timeout = _timeout * 1000;		// *1000 to convert to milliseconds
			queryRequest.KeepAlive = _keepAlive;

			string acceptedEncodings = "";
			if ( _gzip )
				acceptedEncodings += ( acceptedEncodings.Length > 0 ? ",gzip" : "gzip" );
			if ( _deflate )
				acceptedEncodings += ( acceptedEncodings.Length > 0 ? ",deflate" : "deflate" );

			if ( acceptedEncodings.Length > 0 )
				queryRequest.Headers.Add( HttpRequestHeader.AcceptEncoding, acceptedEncodings );

			if ( _serverBufferSize > 0 )
				queryRequest.Headers.Add( "OutputBufferSize", _serverBufferSize.ToString( ) );

			HttpWebResponse queryResponse =	( HttpWebResponse )queryRequest.GetResponse( );
			Stream streamResponse = queryResponse.GetResponseStream( );
			string text;

			try
			{
				if ( queryResponse.ContentEncoding.ToLower( ).Contains( "gzip" ) )
					streamResponse = new GZipStream( streamResponse, CompressionMode.Decompress );
				else if ( queryResponse.ContentEncoding.ToLower( ).Contains( "deflate" ) )
					streamResponse = new DeflateStream( streamResponse, CompressionMode.Decompress );

				// The body is decoded with Encoding.Default after any decompression.
				StreamReader streamRead = new StreamReader( streamResponse, Encoding.Default );
				text = streamRead.ReadToEnd( );
			}
			finally
			{
				// Response and stream are closed even when decompression or reading throws.
				queryResponse.Close( );
				streamResponse.Close( );
			}

			return ( text );
		}

		//******************************************************************
		/// <summary>
		/// Sets status to started, the histories history thread which sets status
		/// to prepared if all object properties validate and ready for execution.
		/// 
		/// If something goes wrong, ERROR status is set with message supplied.
		/// 
		/// If not error, the connection is established and BeginInvoke is triggered 
		/// with callback method.
		/// </summary>
		//******************************************************************
		public virtual void BeginResponse()
		{
			SetStatus( RequestStatus.Started );

			// Each SetStatus raises StatusChange, whose handler may cancel, so the status is
			// checked again before every further step.
			if ( _status != RequestStatus.Canceled )
			{
				try
				{
					// Calling this function here will execute 'Prepared' before
					// control is 'thrown' back to the caller complete preparation
					string url = ValidateParameters( _server );

					SetStatus( RequestStatus.Prepared );

					if ( _status != RequestStatus.Canceled )
					{
						SetStatus( RequestStatus.Executing );

						ExecuteAsyncRequest( url );
					}
				}
				catch ( Exception ex )
				{
					if ( Connection.TraceErrors )
						Trace.TraceError( "Error executing asynchronous request: {0}", ex.Message );

					// Failures in validation or request setup are reported through Error status
					// rather than thrown to the caller.
					SetErrorStatus( ex.Message );
				}
			}
		}		
	}
}
