/*
 * Holds two kinds of per-symbol record, each read from one comma separated line or from one XML
 * element. One is a date range with a start and an end; the other is an event with a date, a type
 * string and a value string. Each constructor passes its input to a virtual Parse or Initialize,
 * which writes the private fields of the record it is given. Any failure is rethrown as a plain
 * Exception with a fixed message. After construction the fields are read-only and are exposed
 * through typed properties, an enumerator and name or 1-based index lookups, all in the same field
 * order.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Xml;

namespace velroria.Historical.Client
{
	/// <summary>
	/// Represents a date range for a symbol
	/// </summary>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="DateRange"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="DateRange"]/Constructors/ConstructorXML/*'/>
	public class DateRange:IDateRange
	{
		/// <summary>
		/// These defaults remain when Initialize skips an element whose name does not match, so
		/// such a record has an empty symbol and DateTime.MinValue dates.
		/// </summary>
		private string _symbol=String.Empty;
		private DateTime _start=new DateTime();
		private DateTime _end=new DateTime();

		public DateRange(string csl)
		{
			try
			{
				// Parse is virtual, so an override in a derived class runs here during
				// construction. Any exception from it, such as a bad date, is replaced by the
				// message below and its details are lost.
				Parse(csl,this);
			}
			catch
			{
				throw new Exception("Invalid comma separated string");
			}
		}

		public DateRange(System.Xml.XmlElement xmlQuote)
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
		/// Returns the start date of the date range
		/// </summary>
		public DateTime Timestamp
		{
			get {return _start;}
		}

		/// <summary>
		/// Derived from the start date rather than stored, so a range starting on the 15th of a
		/// month yields 15.
		/// </summary>
		public byte Day
		{
			get {return (byte)_start.Day;}
		}

		/// <summary>
		/// Returns the symbol for this date range
		/// </summary>
		public string Symbol
		{
			get {return _symbol;}
		}

		/// <summary>
		/// Returns the start date of this date range
		/// </summary>
		public DateTime Start
		{
			get {return _start;}
		}

		/// <summary>
		/// Returns the end date of this date range
		/// </summary>
		public DateTime End
		{
			get {return _end;}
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
			// Yields the symbol, start and end in the same order as FieldNames and the numeric
			// indexer.
			return new object[3] {
									 _symbol,
									 _start,
									 _end
								 }.GetEnumerator();
		}

		#endregion

		#region IFieldCollection Members

		public object this[string field]
		{
			get
			{
				object res=null;
				// Names match case-insensitively, so "START" and "Start" both return the start
				// date. A null name throws from ToLower before the switch is reached.
				switch (field.ToLower())
				{
					case "symbol": res=_symbol;break;
					case "start": res=_start;break;
					case "end": res=_end;break;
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
				// Indices are 1-based: 1 is the symbol and 3 the end date, while 0 or 4 throws.
				switch (field)
				{
					case 1: res=_symbol;break;
					case 2: res=_start;break;
					case 3: res=_end;break;
					default: throw new Exception("Invalid field index");
				}
				return res;
			}
		}

		public string[] FieldNames
		{
			get 
			{
				return new string[3] {"Symbol","Start","End"};
			}
		}

		#endregion

		#region internal stuff
		protected internal virtual void Parse(string s,DateRange record)
		{
			// Only the whole line is trimmed, so a space after a comma stays part of the next
			// field. Fields beyond the third are ignored, so a line with five fields still parses.
			s=s.Trim();
			string[] items=s.Split(new char[] {','});
			if (items.Length<3) throw new Exception("invalid comma separated string");
			record._symbol=items[0];
			record._start=DateTime.Parse(items[1],CultureInfo.InvariantCulture);
			record._end=DateTime.Parse(items[2],CultureInfo.InvariantCulture);
		}
		protected internal virtual void Initialize(System.Xml.XmlElement xmlRecord,DateRange record)
		{
			// Element names match case-insensitively, and any other name leaves the record at its
			// defaults without error. A missing start or end attribute reads as an empty string,
			// which makes DateTime.Parse throw.
			if (xmlRecord.Name.ToLower()!="daterange") return;
			record._symbol=xmlRecord.GetAttribute("symbol");
			record._start=DateTime.Parse(xmlRecord.GetAttribute("start"),CultureInfo.InvariantCulture);
			record._end=DateTime.Parse(xmlRecord.GetAttribute("end"),CultureInfo.InvariantCulture);
		}
		#endregion
	}

	/// <summary>
	/// Represents an event (dividends, stock splits etc) for a symbol
	/// </summary>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="Event"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Minute.xml' path='Minute/Class[@name="Event"]/Constructors/ConstructorXML/*'/>
	public class Event:IEvent
	{
		private string _symbol=String.Empty;
		private DateTime _date=new DateTime();
		private string _type=String.Empty;
		private string _value=String.Empty;

		public Event(string csl)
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

		public Event(System.Xml.XmlElement xmlQuote)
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
		/// Returns the date of the event
		/// </summary>
		public DateTime Timestamp
		{
			get {return _date;}
		}

		public byte Day
		{
			get {return (byte)_date.Day;}
		}

		/// <summary>
		/// Returns the symbol for this event
		/// </summary>
		public string Symbol
		{
			get {return _symbol;}
		}

		/// <summary>
		/// Returns the date of this event
		/// </summary>
		public DateTime Date
		{
			get {return _date;}
		}

		/// <summary>
		/// Returns the type of this event
		/// </summary>
		public string Type
		{
			get {return _type;}
		}

		/// <summary>
		/// Returns the value of the event
		/// </summary>
		public string Value
		{
			get {return _value;}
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
			// Yields the symbol, date, type and value in the same order as FieldNames and the
			// numeric indexer.
			return new object[4] {
									 _symbol,
									 _date,
									 _type,
									 _value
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
					case "date": res=_date;break;
					case "type": res=_type;break;
					case "value": res=_value;break;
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
				// Indices are 1-based: 1 is the symbol and 4 the value, while 0 or 5 throws.
				switch (field)
				{
					case 1: res=_symbol;break;
					case 2: res=_date;break;
					case 3: res=_type;break;
					case 4: res=_value;break;
					default: throw new Exception("Invalid field index");
				}
				return res;
			}
		}

		public string[] FieldNames
		{
			get 
			{
				return new string[4] {"Symbol","Date","Type","Value"};
			}
		}

		#endregion

		#region internal stuff
		protected internal virtual void Parse(string s,Event record)
		{
			s=s.Trim();
			string[] items=s.Split(new char[] {','});
			// Only the second field must be a date, and type and value are kept as raw strings.
			// The split does not handle quoting, so a value containing a comma keeps only the text
			// before that comma.
			if (items.Length<4) throw new Exception("invalid comma separated string");
			record._symbol=items[0];
			record._date=DateTime.Parse(items[1],CultureInfo.InvariantCulture);
			record._type=items[2];
			record._value=items[3];
		}
		protected internal virtual void Initialize(System.Xml.XmlElement xmlRecord,Event record)
		{
			// Any other element name returns with the defaults still in place. Type and value
			// become empty strings when their attributes are absent.
			if (xmlRecord.Name.ToLower()!="event") return;
			record._symbol=xmlRecord.GetAttribute("symbol");
			record._date=DateTime.Parse(xmlRecord.GetAttribute("date"),CultureInfo.InvariantCulture);
			record._type=xmlRecord.GetAttribute("type");
			record._value=xmlRecord.GetAttribute("value");
		}
		#endregion
	}
}
