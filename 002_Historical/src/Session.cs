using System;
using System.Collections.Generic;

namespace velroria
{
	/// <summary>
	/// Class to encapsulate trade session elapsed data
	/// </summary>
	/// <remarks>
	/// An instance of this class will be exposed through the <see cref="Quote"/> object.<br></br>
	/// Use an instance of this class to get at elapsed Open, High, Low, Last and Previous input values.<br></br>
	/// Use the Flags property to determine if any top level fields where updated by the last quote.
	/// </remarks>
	public class Session : ISessionFlags
	{
		#region Constructor

		/// <summary>
		/// Create a session object for a requested symbol
		/// </summary>
		public Session()
		{
			// The flags must exist before first use, because the indexer throws for any flag
			// missing from the dictionary.
			ClearFlags();
		}

		#endregion

		#region Member variables

		/// <summary>Flags indicating which fields were updated by the last quote</summary>
		protected Dictionary<SessionFlags, char> _flags;

		/// <summary>Open session for symbol, not used with US exchange symbols, first session used for Israel symbols</summary>
		protected float _open1;

		/// <summary>Second open session for symbol, not used with US exchange symbols</summary>
		protected float _open2;

		/// <summary>High session for symbol</summary>
		protected float _high;

		/// <summary>Low session for symbol</summary>
		protected float _low;

		/// <summary>First close session for symbol, not used with US exchange symbols, first session used for Israel symbols</summary>
		protected float _close1;

		/// <summary>Second close session for symbol, not used with US exchange symbols</summary>
		protected float _close2;

		/// <summary>Last value for symbol</summary>
		protected float _last;

		/// <summary>Size associated with last</summary>
		protected uint _lastSize;

		/// <summary>Previous value for symbol</summary>
		protected float _previous;

		/// <summary>Volume for symbol</summary>
		protected uint _volume;

		/// <summary>Timestamp of last volume update</summary>
		private DateTime _volumeTimestamp = DateTime.MinValue;

		/// <summary>Two message values received from host use final 3-byte volume value and this to figure it out</summary>
		private string _volumeMessage = "";

		/// <summary>Open interest for symbol</summary>
		protected uint _openInterest;

		/// <summary>Timestamp of most recent quote for symbol</summary>
		protected DateTime _timestamp;

		/// <summary>Day number for market</summary>
		protected ushort _day;

		/// <summary>
		/// These start as empty strings, so TradeSession and TickTrend read empty, not null, until
		/// they are set.
		/// </summary>
		protected string _session = "";

		protected string _tickTrend = "";

		#endregion

		#region Public session properties

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Open1
		{
			get { return _open1; }
			internal set { _open1 = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Open2
		{
			get { return _open2; }
			internal set { _open2 = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float High
		{
			get { return _high; }
			internal set { _high = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Low
		{
			get { return _low; }
			internal set { _low = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Close1
		{
			get { return _close1; }
			internal set { _close1 = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Close2
		{
			get { return _close2; }
			internal set { _close2 = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Last
		{
			get { return _last; }
			internal set { _last = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public uint LastSize
		{
			get { return _lastSize; }
			internal set { _lastSize = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public float Previous
		{
			get { return _previous; }
			internal set { _previous = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		/// <remarks>A read-only property</remarks>
		public float Change
		{
			get
			{
				// float.MinValue marks an unknown change when either value is zero, so a real zero
				// also gives this sentinel. For example, last 101.5 and previous 100 give 1.5.
				return (_last == 0 || _previous == 0)
					? float.MinValue
					: _last - _previous;
			}
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public uint Volume
		{
			get { return _volume; }
			internal set
			{
				//resets to zero
				if (value < _volume)
				{
					// A lower value is accepted as a reset, so volume is never forced to grow.
					_volume = value;
				}

				//normal update
				_volume = value;
			}
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		internal DateTime VolumeTimestamp
		{
			get { return _volumeTimestamp; }
			set { _volumeTimestamp = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		internal string VolumeMessage
		{
			get { return _volumeMessage; }
			set { _volumeMessage = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public uint OpenInterest
		{
			get { return _openInterest; }
			internal set { _openInterest = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public DateTime Timestamp
		{
			get { return _timestamp; }
			internal set { _timestamp = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public ushort Day
		{
			get { return _day; }
			internal set { _day = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public string TradeSession
		{
			get { return _session; }
			internal set { _session = value; }
		}

		/// <summary>Parameter as name implies, returns set or default value</summary>
		public string TickTrend
		{
			get { return _tickTrend; }
			internal set { _tickTrend = value; }
		}

		#endregion

		#region ISessionFlags implementation

		/// <summary>
		/// Access to the value of a session flag
		/// </summary>
		public ISessionFlags Flags
		{
			// This returns the session itself, so readers always see the current dictionary even
			// after ClearFlags replaces it.
			get { return this; }
		}

		/// <summary>
		/// Access to the value of a session flag
		/// </summary>
		char ISessionFlags.this[SessionFlags flag]
		{
			// This throws KeyNotFoundException for SessionFlags.None, which ClearFlags never adds.
			get { return _flags[flag]; }
		}

		/// <summary>
		/// Initialize the dictionary for session flags to default values
		/// </summary>
		internal void ClearFlags()
		{
			//must be validated before updating quote
			_flags = new Dictionary<SessionFlags, char>();
			// Every flag except None starts as a space. A new dictionary replaces the old one
			// rather than being cleared.
			_flags.Add(SessionFlags.Session, ' ');
			_flags.Add(SessionFlags.Open, ' ');
			_flags.Add(SessionFlags.High, ' ');
			_flags.Add(SessionFlags.Low, ' ');
			_flags.Add(SessionFlags.Last, ' ');
		}

		/// <summary>
		/// Set the update flag for the named element in the record
		/// </summary>
		/// <param name="flag">Used to identify the flag</param>
		/// <param name="value">Value to set flag</param>
		internal void SetFlag(SessionFlags flag, char value)
		{
			// Unknown keys, including None, are ignored rather than added, so the key set changes
			// only through ClearFlags.
			if (_flags.ContainsKey(flag))
				_flags[flag] = value;
		}

		#endregion
	}
}
