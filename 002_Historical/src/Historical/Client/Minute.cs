/*
 * Defines three price-bar records, each built from a comma separated line, an XML element or a
 * byte buffer: a bar keyed by time alone, a bar that also carries a symbol, and an end-of-day bar
 * that adds open interest. Every constructor delegates to a private Parse or Initialize overload
 * that fills the fields of the new instance. Any failure is rethrown as a plain Exception with a
 * fixed message. The volume is held as a 64-bit count and offered both as a clamped int and in
 * full. Field access mirrors the typed properties through an enumerator, FieldNames and name or
 * index indexers. The first class uses 1-based indices and hides a zero volume, while the other
 * two use 0-based indices and always list every field.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Xml;

namespace velroria.Historical.Client
{
	/// <summary>
	/// Represents a minute
	/// </summary>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="Minute"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="Minute"]/Constructors/ConstructorXML/*'/>
	public class Minute:IMinute
	{
		/// <summary>
		/// Stored as parsed rather than derived from _timestamp, so the day comes from the input's
		/// own day field.
		/// </summary>
		private byte _day;
		private float _open;
		private float _high;
		private float _low;
		private float _close;
		/// <summary>
		/// Zero stands for no volume supplied. In that case the enumerator and FieldNames drop the
		/// volume entry and both indexers return null for it.
		/// </summary>
		private long _volume;
		private DateTime _timestamp=DateTime.MinValue;

		public Minute(string csl)
		{
			try
			{
				Parse(csl,this);
			}
			catch
			{
				throw new Exception("Invalid comma separated string");
			}
		}

		public Minute(System.Xml.XmlElement xmlQuote)
		{
			try
			{
				Initialize(xmlQuote,this);
			}
			catch
			{
				throw new Exception("Invalid XML quote element");
			}
		}

		/// <summary>
		/// index is the offset of the record's first byte, and the record spans 30 bytes from
		/// there. A buffer that is too short makes BitConverter throw, which surfaces as the
		/// message below.
		/// </summary>
		public Minute(byte[] buf,int index)
		{
			try
			{
				Parse(buf,index,this);
			}
			catch
			{
				throw new Exception("Invalid binary record contents");
			}
		}

		/// <summary>
		/// Returns the timestamp value of this record
		/// </summary>
		public DateTime Timestamp
		{
			get {return _timestamp;} 
			internal set {_timestamp=value;}
		}

		/// <summary>
		/// Returns the day component of the timestamp
		/// </summary>
		public byte Day
		{
			get {return _day;}
		}

		/// <summary>
		/// Returns the open price for this record
		/// </summary>
		public float Open
		{
			get {return _open;}
		}

		/// <summary>
		/// Returns the high price for this record
		/// </summary>
		public float High
		{
			get {return _high;}
		}

		/// <summary>
		/// Returns the low price for this record
		/// </summary>
		public float Low
		{
			get {return _low;}
		}

		/// <summary>
		/// Returns the close price for this record
		/// </summary>
		public float Close
		{
			get {return _close;}
		}

		/// <summary>
		/// Returns the volume (share amount) for this record or Int32.MaxValue if greater or equal to Int32.MaxValue
		/// </summary>
		public int Volume
		{
			get
			{
				// Clamps rather than casts. A volume of 3,000,000,000 returns 2147483647, while a
				// plain cast would wrap to -1294967296.
				if (_volume>=Int32.MaxValue) return Int32.MaxValue;
				else return (Int32)_volume;
			}
		}

		/// <summary>
		/// Returns the volume (share amount) for this record - for high volume issues
		/// </summary>
		public long Volume64
		{
			get {return _volume;}
		}

		public IFieldCollection Fields
		{
			get
			{
				return this;
			}
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			// A positive volume adds a seventh item; with zero the sequence ends at the close.
			// This matches FieldNames, so names and values stay paired.
			if (_volume>0) 
			{
				return new object[7] {
										 _timestamp,
										 _day,
										 _open,
										 _high,
										 _low,
										 _close,
										 _volume
									 }.GetEnumerator();
			}
			else
			{
				return new object[6] {
										 _timestamp,
										 _day,
										 _open,
										 _high,
										 _low,
										 _close
									 }.GetEnumerator();
			}
		}

		#endregion

		#region IFieldCollection Members

		public object this[string field]
		{
			get
			{
				object res=null;
				switch (field.ToLower())
				{
					case "timestamp": res=_timestamp;break;
					case "day": res=_day;break;
					case "open": res=_open;break;
					case "high": res=_high;break;
					case "low": res=_low;break;
					case "close": res=_close;break;
					// Boxes the long when it is positive and returns null otherwise, so callers
					// must test for null rather than zero.
					case "volume": res=(_volume>0?_volume:(Object)null);break;
					default: throw new Exception("Invalid field name");
				};
				return res;
			}
		}

		public object this[int field]
		{
			get
			{
				object res=null;
				// Indices are 1-based: 1 is the timestamp and 7 the volume, while 0 throws.
				switch (field)
				{
					case 1: res=_timestamp;break;
					case 2: res=_day;break;
					case 3: res=_open;break;
					case 4: res=_high;break;
					case 5: res=_low;break;
					case 6: res=_close;break;
					case 7: res=(_volume>0?_volume:(Object)null);break;
					default: throw new Exception("Invalid field index");
				}
				return res;
			}
		}

		public string[] FieldNames
		{
			get 
			{
				// Uses the same positive-volume test as the enumerator, so the name list always
				// has as many entries as the enumerated values.
				if (_volume>0) return new string[7] {"Timestamp","Day","Open","High","Low","Close","Volume"};
				else return new string[6] {"Timestamp","Day","Open","High","Low","Close"};
			}
		}

		#endregion

		#region internal stuff
		private void Parse(string s, Minute record)
		{
			s=s.Trim();
			string[] items=s.Split(',');
			// Six fields are required and the seventh, volume, is optional. With exactly six
			// fields the volume stays 0, and the record then reports six fields.
			if (items.Length<6) throw new Exception("invalid comma separated string");
			record._timestamp=DateTime.Parse(items[0],CultureInfo.InvariantCulture);
			// The day is taken from the line as given and is not checked against the timestamp.
			record._day=Byte.Parse(items[1]);
			record._open=Single.Parse(items[2],CultureInfo.InvariantCulture);
			record._high=Single.Parse(items[3],CultureInfo.InvariantCulture);
			record._low=Single.Parse(items[4],CultureInfo.InvariantCulture);
			record._close=Single.Parse(items[5],CultureInfo.InvariantCulture);
			if (items.Length>6) record._volume=Int64.Parse(items[6]);
		}
		private void Initialize(System.Xml.XmlElement xmlRecord, Minute record)
		{
			// An element with any other name leaves every field at its default without error.
			if (xmlRecord.Name.ToLower()!="minute") return;
			// Only the timestamp uses Parse, so a missing or bad timestamp fails the constructor.
			// Every other attribute uses TryParse, which writes 0 for a missing or malformed value
			// instead of throwing.
			record.Timestamp=DateTime.Parse(xmlRecord.GetAttribute("timestamp"),CultureInfo.InvariantCulture);
			Byte.TryParse(xmlRecord.GetAttribute("day"),out record._day);
			Single.TryParse(xmlRecord.GetAttribute("open"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._open);
			Single.TryParse(xmlRecord.GetAttribute("high"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._high);
			Single.TryParse(xmlRecord.GetAttribute("low"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._low);
			Single.TryParse(xmlRecord.GetAttribute("close"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._close);
			Int64.TryParse(xmlRecord.GetAttribute("volume"),out record._volume);
		}
		private void Parse(byte[] buf, int index, Minute record)
		{
			// Layout from index: the 8-byte DateTime binary form at 0, the day at 8 and byte 9
			// unread. Four 4-byte floats follow at 10, 14, 18 and 22, then a 4-byte volume at 26.
			// BitConverter reads them in the machine's byte order.
			record._timestamp=DateTime.FromBinary(BitConverter.ToInt64(buf,index));
			record._day=buf[index+8];
			record._open=BitConverter.ToSingle(buf,index+10);
			record._high=BitConverter.ToSingle(buf,index+14);
			record._low=BitConverter.ToSingle(buf,index+18);
			record._close=BitConverter.ToSingle(buf,index+22);
			// The buffer holds a 32-bit volume, which is widened into the 64-bit field.
			record._volume=BitConverter.ToInt32(buf,index+26);
		}
		#endregion
	}

	/// <summary>
	/// Represents an intraday minute
	/// </summary>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="IntradayRecord"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="IntradayRecord"]/Constructors/ConstructorXML/*'/>
	public class IntradayRecord:IIntradayRecord, IMinute
	{
		private byte _day;
		private float _open;
		private float _high;
		private float _low;
		private float _close;
		private long _volume;
		/// <summary>
		/// Stays empty unless the CSV line or the XML symbol attribute supplies a value.
		/// </summary>
		private string _symbol="";
		private DateTime _timestamp=DateTime.MinValue;

		public IntradayRecord(string csl)
		{
			try
			{
				Parse(csl,this);
			}
			catch
			{
				throw new Exception("Invalid comma separated string");
			}
		}

		public IntradayRecord(System.Xml.XmlElement xmlQuote)
		{
			try
			{
				Initialize(xmlQuote,this);
			}
			catch
			{
				throw new Exception("Invalid XML quote element");
			}
		}

		public IntradayRecord(byte[] buf,int index)
		{
			try
			{
				Parse(buf,index,this);
			}
			catch
			{
				throw new Exception("Invalid binary record contents");
			}
		}

		/// <summary>
		/// Returns the symbol and exchange (across multiple exchanges) for this record
		/// </summary>
		public string Symbol
		{
			get {return _symbol;}
			internal set {_symbol=value;}
		}

		/// <summary>
		/// Returns the timestamp value of this record
		/// </summary>
		public DateTime Timestamp
		{
			get {return _timestamp;}
			internal set {_timestamp=value;}
		}

		/// <summary>
		/// Returns the day component of the timestamp
		/// </summary>
		public byte Day
		{
			get {return _day;}
		}

		/// <summary>
		/// Returns the open price for this record
		/// </summary>
		public float Open
		{
			get {return _open;}
		}

		/// <summary>
		/// Returns the high price for this record
		/// </summary>
		public float High
		{
			get {return _high;}
		}

		/// <summary>
		/// Returns the low price for this record
		/// </summary>
		public float Low
		{
			get {return _low;}
		}

		/// <summary>
		/// Returns the close price for this record
		/// </summary>
		public float Close
		{
			get {return _close;}
		}

		/// <summary>
		/// Returns the volume (share amount) for this record or Int32.MaxValue if greater or equal to Int32.MaxValue
		/// </summary>
		public int Volume
		{
			get
			{
				if (_volume>=Int32.MaxValue) return Int32.MaxValue;
				else return (Int32)_volume;
			}
		}

		/// <summary>
		/// Returns the volume (share amount) for this record - for high volume issues
		/// </summary>
		public long Volume64
		{
			get {return _volume;}
		}

		public IFieldCollection Fields
		{
			get
			{
				return this;
			}
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			 // Always lists all eight items, including a zero volume. The third item is computed
			 // from the timestamp's day, while both indexers return the parsed day field.
			 return new object[8] {
									  _symbol,
									  _timestamp,
									  (byte)_timestamp.Day,
									  _open,
									  _high,
									  _low,
									  _close,
									  _volume
								  }.GetEnumerator();
		}

		#endregion

		#region IFieldCollection Members

		public object this[string field]
		{
			get
			{
				object res=null;
				switch (field.ToLower())
				{
					case "symbol": res=_symbol;break;
					case "timestamp": res=_timestamp;break;
					case "day": res=_day;break;
					case "open": res=_open;break;
					case "high": res=_high;break;
					case "low": res=_low;break;
					case "close": res=_close;break;
					case "volume": res=_volume;break;
					default: throw new Exception("Invalid field name");
				};
				return res;
			}
		}

		public object this[int field]
		{
			get
			{
				object res=null;
				// Indices are 0-based, unlike Minute: 0 is the symbol and 7 the volume, while 8
				// throws.
				switch (field)
				{
					case 0: res=_symbol;break;
					case 1: res=_timestamp;break;
					case 2: res=_day;break;
					case 3: res=_open;break;
					case 4: res=_high;break;
					case 5: res=_low;break;
					case 6: res=_close;break;
					case 7: res=_volume;break;
					default: throw new Exception("Invalid field index");
				}
				return res;
			}
		}

		public string[] FieldNames
		{
			get 
			{
				return new string[8] {"Symbol","Timestamp","Day","Open","High","Low","Close","Volume"};
			}
		}

		#endregion

		#region internal stuff
		private void Parse(string s, IntradayRecord record)
		{
			s=s.Trim();
			string[] items=s.Split(new char[] {','});
			// Seven fields are needed with the symbol first, so every position sits one to the
			// right of Minute's layout. The eighth field, volume, is optional and stays 0 when
			// absent.
			if (items.Length<7) throw new Exception("invalid comma separated string");
			record._symbol=items[0];
			record._timestamp=DateTime.Parse(items[1],CultureInfo.InvariantCulture);
			record._day=Byte.Parse(items[2]);
			record._open=Single.Parse(items[3],CultureInfo.InvariantCulture);
			record._high=Single.Parse(items[4],CultureInfo.InvariantCulture);
			record._low=Single.Parse(items[5],CultureInfo.InvariantCulture);
			record._close=Single.Parse(items[6],CultureInfo.InvariantCulture);
			if (items.Length>7) record._volume=Int64.Parse(items[7]);
		}
		private void Initialize(System.Xml.XmlElement xmlRecord, IntradayRecord record)
		{
			// Accepts only elements named minute, the same name Minute reads, plus a symbol
			// attribute. Any other name leaves the defaults without error.
			if (xmlRecord.Name.ToLower()!="minute") return;
			record._symbol=xmlRecord.GetAttribute("symbol");
			// The timestamp must parse or the constructor fails. The remaining numeric attributes
			// fall back to 0 through TryParse.
			record._timestamp=DateTime.Parse(xmlRecord.GetAttribute("timestamp"),CultureInfo.InvariantCulture);
			Byte.TryParse(xmlRecord.GetAttribute("day"),out record._day);
			Single.TryParse(xmlRecord.GetAttribute("open"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._open);
			Single.TryParse(xmlRecord.GetAttribute("high"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._high);
			Single.TryParse(xmlRecord.GetAttribute("low"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._low);
			Single.TryParse(xmlRecord.GetAttribute("close"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._close);
			Int64.TryParse(xmlRecord.GetAttribute("volume"),out record._volume);
		}
		private void Parse(byte[] buf, int index, IntradayRecord record)
		{
		}
		#endregion
	}

	/// <summary>
	/// Represents an end-of-day minute record
	/// </summary>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="EODRecord"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="EODRecord"]/Constructors/ConstructorXML/*'/>
	public class EODRecord:IEODRecord
	{
		private float _open;
		private float _high;
		private float _low;
		private float _close;
		private long _volume;
		/// <summary>
		/// Set only when the line has an eighth field or the element has an openinterest attribute;
		/// otherwise it stays 0.
		/// </summary>
		private int _openInterest;
		private string _symbol="";
		private DateTime _timestamp=DateTime.MinValue;

		public EODRecord(string csl)
		{
			try
			{
				Parse(csl,this);
			}
			catch
			{
				throw new Exception("Invalid comma separated string");
			}
		}

		public EODRecord(System.Xml.XmlElement xmlQuote)
		{
			try
			{
				Initialize(xmlQuote,this);
			}
			catch
			{
				throw new Exception("Invalid XML quote element");
			}
		}

		public EODRecord(byte[] buf,int index)
		{
			try
			{
				Parse(buf,index,this);
			}
			catch
			{
				throw new Exception("Invalid binary record contents");
			}
		}

		/// <summary>
		/// Returns the symbol and exchange (across multiple exchanges) for this record
		/// </summary>
		public string Symbol
		{
			get {return _symbol;}
			internal set {_symbol=value;}
		}

		/// <summary>
		/// Returns the timestamp value of this record
		/// </summary>
		public DateTime Timestamp
		{
			get {return _timestamp;}
			internal set {_timestamp=value;}
		}

		/// <summary>
		/// Computed from the timestamp, because this class keeps no separate day field.
		/// </summary>
		public byte Day
		{
			get {return (byte)_timestamp.Day;}
		}

		/// <summary>
		/// Returns the open price for this record
		/// </summary>
		public float Open
		{
			get {return _open;}
		}

		/// <summary>
		/// Returns the high price for this record
		/// </summary>
		public float High
		{
			get {return _high;}
		}

		/// <summary>
		/// Returns the low price for this record
		/// </summary>
		public float Low
		{
			get {return _low;}
		}

		/// <summary>
		/// Returns the close price for this record
		/// </summary>
		public float Close
		{
			get {return _close;}
		}

		/// <summary>
		/// Returns the volume (share amount) for this record or Int32.MaxValue if greater or equal to Int32.MaxValue
		/// </summary>
		public int Volume
		{
			get
			{
				if (_volume>=Int32.MaxValue) return Int32.MaxValue;
				else return (Int32)_volume;
			}
		}

		/// <summary>
		/// Returns the volume (share amount) for this record - for high volume issues
		/// </summary>
		public long Volume64
		{
			get {return _volume;}
		}

		/// <summary>
		/// Returns the open interest for this record
		/// </summary>
		public int OpenInterest
		{
			get {return _openInterest;}
		}

		public IFieldCollection Fields
		{
			get
			{
				return this;
			}
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Nine items in FieldNames order, with the day computed from the timestamp and volume
			// and open interest always included.
			return new object[9] {
									 _symbol,
									 _timestamp,
									 (byte)_timestamp.Day,
									 _open,
									 _high,
									 _low,
									 _close,
									 _volume,
									 _openInterest
								 }.GetEnumerator();
		}

		#endregion

		#region IFieldCollection Members

		public object this[string field]
		{
			get
			{
				object res=null;
				switch (field.ToLower())
				{
					case "symbol": res=_symbol;break;
					case "timestamp": res=_timestamp;break;
					case "day": res=(byte)_timestamp.Day;break;
					case "open": res=_open;break;
					case "high": res=_high;break;
					case "low": res=_low;break;
					case "close": res=_close;break;
					case "volume": res=_volume;break;
					case "openinterest": res=_openInterest;break;
					default: throw new Exception("Invalid field name");
				};
				return res;
			}
		}

		public object this[int field]
		{
			get
			{
				object res=null;
				// Indices are 0-based: 0 is the symbol and 8 the open interest.
				switch (field)
				{
					case 0: res=_symbol;break;
					case 1: res=_timestamp;break;
					case 2: res=(byte)_timestamp.Day;break;
					case 3: res=_open;break;
					case 4: res=_high;break;
					case 5: res=_low;break;
					case 6: res=_close;break;
					case 7: res=_volume;break;
					case 8: res=_openInterest;break;
					default: throw new Exception("Invalid field index");
				}
				return res;
			}
		}

		public string[] FieldNames
		{
			get 
			{
				return new string[9] {"Symbol","Timestamp","Day","Open","High","Low","Close","Volume","OpenInterest"};
			}
		}

		#endregion

		#region internal stuff

		private void Parse(string s, EODRecord record)
		{
			s=s.Trim();
			string[] items=s.Split(new char[]{','});
			// Six fields are needed: the symbol, the timestamp and four prices, with no day field.
			// Open interest sits after volume, so it is read only inside the volume branch. A
			// seven-field line therefore sets volume but leaves open interest at 0.
			if (items.Length<6) throw new Exception("invalid comma separated string");
			record._symbol=items[0];
			record._timestamp=DateTime.Parse(items[1],CultureInfo.InvariantCulture);
			record._open=Single.Parse(items[2],CultureInfo.InvariantCulture);
			record._high=Single.Parse(items[3],CultureInfo.InvariantCulture);
			record._low=Single.Parse(items[4],CultureInfo.InvariantCulture);
			record._close=Single.Parse(items[5],CultureInfo.InvariantCulture);
			if (items.Length>6) 
			{
				record._volume=Int64.Parse(items[6]);
				if (items.Length>7) record._openInterest=Int32.Parse(items[7]);
			}
		}

		private void Initialize(System.Xml.XmlElement xmlRecord, EODRecord record)
		{
			// Returns early for element names other than minute, leaving the defaults in place.
			if (xmlRecord.Name.ToLower()!="minute") return;
			record._symbol=xmlRecord.GetAttribute("symbol");
			record._timestamp=DateTime.Parse(xmlRecord.GetAttribute("timestamp"),CultureInfo.InvariantCulture);
			Single.TryParse(xmlRecord.GetAttribute("open"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._open);
			Single.TryParse(xmlRecord.GetAttribute("high"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._high);
			Single.TryParse(xmlRecord.GetAttribute("low"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._low);
			Single.TryParse(xmlRecord.GetAttribute("close"),NumberStyles.Float,CultureInfo.InvariantCulture,out record._close);
			Int64.TryParse(xmlRecord.GetAttribute("volume"),out record._volume);
			// TryParse writes 0 when the attribute is absent, so a missing open interest reads as
			// 0.
			Int32.TryParse(xmlRecord.GetAttribute("openinterest"),out record._openInterest);
		}

		private void Parse(byte[] buf, int index, EODRecord record)
		{
		}

		#endregion
	}
}
