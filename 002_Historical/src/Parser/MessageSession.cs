/*
 * Holds one trading session of a refresh quote. Initialize copies the attributes of a SESSION
 * element into protected fields, and the read-only properties expose them. The caller passes the
 * basecode, because this class is not a Message and scales each price through the static
 * Message.PriceAttribute. Initialize returns false instead of throwing when a value cannot be
 * parsed, and traces the error when Connection.TraceErrors is set. Fields read before the failing
 * attribute keep their new values.
 */
using System;
using System.Globalization;
using System.Xml;

namespace velroria.Parser
{
	/// <summary>
	/// One &lt;SESSION&gt; child of a %&lt;QUOTE refresh message.
	/// </summary>
	/// <remarks>
	/// Attributes: id, day (day of month), session, timestamp (yyyyMMddHHmmss), open, open2, high, low,
	/// last, close, close2, previous (scaled by the basecode), tradesize, volume, openinterest.
	/// </remarks>
	public class MessageSession
	{
		public UInt16 Day { get { return _day; } }
		public char Session { get { return _session; } }
		public DateTime Timestamp { get { return _timestamp; } }
		public float Open { get { return _open; } }
		public float Open2 { get { return _open2; } }
		public float High { get { return _high; } }
		public float Low { get { return _low; } }
		public float Last { get { return _last; } }
		public float Close { get { return _close; } }
		public float Close2 { get { return _close2; } }
		public float Previous { get { return _previous; } }
		public UInt32 TradeSize { get { return _tradeSize; } }
		public UInt32 Volume { get { return _volume; } }
		public UInt32 OpenInterest { get { return _openInterest; } }

		/// <summary>
		/// Reads the session attributes of the element.
		/// </summary>
		/// <returns>False if an attribute cannot be parsed.</returns>
		public bool Initialize(char basecode, XmlElement element)
		{
			try
			{
				// The "0" prefix turns an absent attribute, which GetAttribute returns as an empty
				// string, into 0, so a session without a day or volume still initializes.
				_day = UInt16.Parse("0" + element.GetAttribute("day"));
				string value = element.GetAttribute("session");
				// Only the first character of the session attribute is kept; '\0' marks an absent
				// one.
				_session = (value.Length > 0) ? value[0] : '\0';
				value = element.GetAttribute("timestamp");
				// An absent timestamp leaves _timestamp unchanged, which is default(DateTime) on a
				// new instance. A present one must be exactly fourteen digits in year, month, day,
				// hour, minute, second order, or ParseExact throws and Initialize returns false.
				if (value.Length > 0)
				{
					_timestamp = DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
				}
				_open = Message.PriceAttribute(element, "open", basecode);
				_open2 = Message.PriceAttribute(element, "open2", basecode);
				_high = Message.PriceAttribute(element, "high", basecode);
				_low = Message.PriceAttribute(element, "low", basecode);
				_last = Message.PriceAttribute(element, "last", basecode);
				_close = Message.PriceAttribute(element, "close", basecode);
				_close2 = Message.PriceAttribute(element, "close2", basecode);
				_previous = Message.PriceAttribute(element, "previous", basecode);
				_tradeSize = UInt32.Parse("0" + element.GetAttribute("tradesize"));
				_volume = UInt32.Parse("0" + element.GetAttribute("volume"));
				_openInterest = UInt32.Parse("0" + element.GetAttribute("openinterest"));
				return true;
			}
			catch (Exception e)
			{
				if (Connection.TraceErrors)
					System.Diagnostics.Trace.TraceError("Error parsing session of MessageRefresh: {0}", e.Message);
				return false;
			}
		}

		protected UInt16 _day;
		protected char _session;
		protected DateTime _timestamp;
		protected float _open;
		protected float _open2;
		protected float _high;
		protected float _low;
		protected float _last;
		protected float _close;
		protected float _close2;
		protected float _previous;
		protected UInt32 _tradeSize;
		protected UInt32 _volume;
		protected UInt32 _openInterest;
	}
}
