using System;
using System.Collections.Generic;
using System.Globalization;

namespace velroria
{
	/// <summary>
	/// Defines a quote (Level 1) with its trade sessions
	/// </summary>
	public class Quote : ISessionCollection
	{
		/// <summary>
		/// Sessions are stored under lower-cased names; AddSession and the string indexer both
		/// lower the key, so lookups ignore case.
		/// </summary>
		protected string _symbol;
		protected DateTime _timestamp;
		protected float _bid;
		protected uint _bidSize;
		protected float _ask;
		protected uint _askSize;
		protected char _record;
		protected char _subrecord;
		protected char _unitcode;
		protected char _element;
		protected char _modifier;
		protected char _exchange;
		protected byte[] _source;
		protected Permission _permission;
		protected Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

		#region Properties
		/// <summary>
		/// Contract symbol
		/// </summary>
		public string Symbol
		{
			get { return _symbol; }
			internal set { _symbol = value; }
		}

		/// <summary>
		/// Quote timestamp
		/// </summary>
		public DateTime Timestamp
		{
			get { return _timestamp; }
			internal set { _timestamp = value; }
		}

		/// <summary>
		/// Best bid price
		/// </summary>
		public float Bid
		{
			get { return _bid; }
			internal set { _bid = value; }
		}

		/// <summary>
		/// Best bid quantity
		/// </summary>
		public uint BidSize
		{
			get { return _bidSize; }
			internal set { _bidSize = value; }
		}

		/// <summary>
		/// Best ask price
		/// </summary>
		public float Ask
		{
			get { return _ask; }
			internal set { _ask = value; }
		}

		/// <summary>
		/// Best ask quantity
		/// </summary>
		public uint AskSize
		{
			get { return _askSize; }
			internal set { _askSize = value; }
		}

		/// <summary>
		/// Record type of the last message applied
		/// </summary>
		public char Record
		{
			get { return _record; }
			internal set { _record = value; }
		}

		/// <summary>
		/// Subrecord type of the last message applied
		/// </summary>
		public char Subrecord
		{
			get { return _subrecord; }
			internal set { _subrecord = value; }
		}

		/// <summary>
		/// Unit code
		/// </summary>
		public char Unitcode
		{
			get { return _unitcode; }
			internal set { _unitcode = value; }
		}

		/// <summary>
		/// Element of the last record 2 subrecord 0 message
		/// </summary>
		public char Element
		{
			get { return _element; }
			internal set { _element = value; }
		}

		/// <summary>
		/// Modifier of the last record 2 subrecord 0 message
		/// </summary>
		public char Modifier
		{
			get { return _modifier; }
			internal set { _modifier = value; }
		}

		/// <summary>
		/// Exchange code
		/// </summary>
		public char Exchange
		{
			get { return _exchange; }
			internal set { _exchange = value; }
		}

		/// <summary>
		/// Source message of the last update
		/// </summary>
		public byte[] Source
		{
			get { return _source; }
			internal set { _source = value; }
		}

		/// <summary>
		/// Displayable data type
		/// </summary>
		public Permission Permission
		{
			get { return _permission; }
			internal set { _permission = value; }
		}

		/// <summary>
		/// Trade sessions of the quote
		/// </summary>
		public ISessionCollection Sessions
		{
			// Returns the quote itself. The session members are explicit interface
			// implementations, so they are reachable only through this interface view.
			get { return this; }
		}
		#endregion

		#region ISessionCollection implementation
		/// <summary>
		/// Session indexed by name, null when there is none
		/// </summary>
		Session ISessionCollection.this[string session]
		{
			get
			{
				Session result;
				// A null name throws here because it is lowered before the lookup. A name that is
				// not found yields null rather than throwing.
				return _sessions.TryGetValue(session.ToLower(), out result) ? result : null;
			}
		}

		/// <summary>
		/// Session indexed by session type
		/// </summary>
		Session ISessionCollection.this[Sessions session]
		{
			// Goes through the string indexer, so the enum member name is lowered and matched
			// against the session names.
			get { return Sessions[session.ToString()]; }
		}

		/// <summary>
		/// Names of the sessions
		/// </summary>
		string[] ISessionCollection.Names
		{
			// Returns a fresh array, so callers can't alter the keys. The order follows the
			// dictionary and is not guaranteed.
			get { return new List<string>(_sessions.Keys).ToArray(); }
		}

		/// <summary>
		/// Add or replace a named session
		/// </summary>
		internal void AddSession(string name, Session session)
		{
			// Uses the same lowering as the indexer, so an existing name is replaced rather than
			// duplicated.
			_sessions[name.ToLower()] = session;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Convert numeric value to text based on numeric format and unit code
		/// </summary>
		/// <param name="value">Numeric value</param>
		/// <param name="format">Numeric format</param>
		/// <param name="unitcode">Unit code ('2'-'7' fractions of 1/8 to 1/256, '8'-'E' 0 to 6 decimals)</param>
		/// <returns>Text value</returns>
		public static string FormatValue(float value, NumericFormat format, char unitcode)
		{
			// Gives 0 to 5 for '2' to '7', or -1 for any other code.
			int fraction = "234567".IndexOf(unitcode);
			// Fractional codes get fraction + 3 decimals, so '2' gives 3 and '7' gives 8. '8' to
			// 'E' give 0 to 6 decimals, and an unknown code falls back to 0.
			int decimals = (fraction >= 0) ? fraction + 3 : Math.Max(0, "89ABCDE".IndexOf(unitcode));
			switch (format)
			{
				case NumericFormat.Integer:
					// Integer and Subfraction ignore the unit code. Integer rounds 2.5 to "3",
					// away from zero, and Subfraction scales by 100 first, so 2.5 gives "250".
					return Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
				case NumericFormat.Subfraction:
					return Math.Round(value * 100, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
				case NumericFormat.Decimal:
					return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
			}
			// Non-fractional unit codes fall back to plain decimals for every remaining format.
			if (fraction < 0)
			{
				return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
			}

			// fractional unit codes: whole part and numerator, as the feed sends them
			int denominator = 8 << fraction;
			// Numerator width is 1 digit for eighths, 2 for 16ths to 64ths, and 3 for 128ths and
			// 256ths.
			int digits = new int[] { 1, 2, 2, 2, 3, 3 }[fraction];
			double absolute = Math.Abs((double)value);
			long whole = (long)Math.Floor(absolute);
			// For example, 101.25 with unit '4' (32nds) gives whole 101 and numerator 0.25 * 32 =
			// 8, so the text is "101-08", or "10108" for IntegerSubfraction.
			long numerator = (long)Math.Round((absolute - whole) * denominator);
			// Rounding can reach the denominator. For 5.99 in eighths, 0.99 * 8 = 7.92 rounds to
			// 8, which carries into the whole part as 6 with numerator 0.
			if (numerator == denominator)
			{
				whole++;
				numerator = 0;
			}
			// Both parts are built from the absolute value, so the sign is added once in front of
			// the whole text.
			string sign = (value < 0) ? "-" : "";
			string numeratorText = numerator.ToString(new string('0', digits), CultureInfo.InvariantCulture);
			return (NumericFormat.IntegerSubfraction == format)
				? sign + whole.ToString(CultureInfo.InvariantCulture) + numeratorText
				: sign + whole.ToString(CultureInfo.InvariantCulture) + "-" + numeratorText;
		}

		/// <summary>
		/// Convert an exchange name of a refresh message to the one-character exchange code of the feed
		/// </summary>
		/// <param name="exchange">Exchange name</param>
		/// <returns>Exchange code, or '\0' when the name is empty</returns>
		public static char ExchangeToDDFCode(string exchange)
		{
			// Null, empty or whitespace-only names give '\0' instead of throwing.
			if (string.IsNullOrWhiteSpace(exchange))
			{
				return '\0';
			}
			// Names are matched trimmed and upper-cased. Unlisted names fall back to their first
			// character, upper-cased, so "xyz" gives 'X'.
			switch (exchange.Trim().ToUpper())
			{
				case "AMEX": return 'A';
				case "CBOT": return 'B';
				case "CME": return 'M';
				case "NYMEX": return 'J';
				case "COMEX": return 'K';
				case "NASDAQ": return 'Q';
				case "NYSE": return 'N';
				default: return char.ToUpper(exchange.Trim()[0]);
			}
		}
		#endregion
	}
}
