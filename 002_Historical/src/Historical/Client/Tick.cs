/*
 * Represents a single trade tick with a timestamp, day, session character, price and size, plus a
 * derived variant that also carries a symbol. A tick is built from a comma separated line, an XML
 * element or a byte buffer. Construction runs a virtual Parse or Initialize from the base
 * constructor, so the derived class's overrides run, take the symbol, and hand the rest to the
 * base code. Any failure is rethrown as a plain Exception with a fixed message. Fields are read
 * through typed properties, an enumerator and 1-based name or index lookups.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Collections;

namespace velroria.Historical.Client
{
	/// <summary>
	/// Represents a tick
	/// </summary>
	/// <include file='Docs/Tick.xml' path='Tick/Class[@name="Tick"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Tick.xml' path='Tick/Class[@name="Tick"]/Constructors/ConstructorXML/*'/>
	/// <include file='Docs/Tick.xml' path='Tick/Class[@name="Tick"]/Constructors/ConstructorBinary/*'/>
	public class Tick:ITick
	{
		private byte _day;
		/// <summary>
		/// Holds exactly one character. char.Parse throws on an empty or longer string, and the
		/// binary form casts a single byte to a char.
		/// </summary>
		private char _session;
		private float _price;
		private int _size;
		private DateTime _timestamp=DateTime.MinValue;

		public Tick(string csl)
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

		public Tick(System.Xml.XmlElement xmlQuote)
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
		/// The record spans 18 bytes starting at index.
		/// </summary>
		public Tick(byte[] buf,int index)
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
			get 
			{
				return _day;
			}
		}

		/// <summary>
		/// Returns the trading session
		/// </summary>
		public char Session
		{
			get
			{
				return _session;
			}
		}

		/// <summary>
		/// Returns the price for this tick
		/// </summary>
		public float Price
		{
			get 
			{
				return _price;
			}
		}
		/// <summary>
		/// Returns the size (share amount) for this tick
		/// </summary>
		public int Size
		{
			get
			{
				return _size;
			}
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
			return new object[5] {
									 _timestamp,
									 _day,
									 _session,
									 _price,
									 _size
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
					case "timestamp": res=_timestamp;break;
					case "day": res=_day;break;
					case "session": res=_session;break;
					case "price": res=_price;break;
					case "size": res=_size;break;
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
				// Indices are 1-based: 1 is the timestamp and 5 the size, while 0 throws.
				switch (field)
				{
					case 1: res=_timestamp;break;
					case 2: res=_day;break;
					case 3: res=_session;break;
					case 4: res=_price;break;
					case 5: res=_size;break;
					default: throw new Exception("Invalid field index");
				}
				return res;
			}
		}

		public string[] FieldNames
		{
			get 
			{
				return new string[5] {"Timestamp","Day","Session","Price","Size"};
			}
		}

		#endregion

		#region internal stuff

		protected internal virtual void Parse(string s,Tick record)
		{
			s=s.Trim();
			var items=s.Split(new char[] {','});
			// The first five fields are read and any extra fields are ignored.
			if (items.Length<5) throw new Exception("invalid comma separated string");
			record._timestamp=DateTime.Parse(items[0],CultureInfo.InvariantCulture);
			record._day=byte.Parse(items[1]);
			record._session=char.Parse(items[2]);
			record._price=float.Parse(items[3],CultureInfo.InvariantCulture);
			record._size=int.Parse(items[4]);
		}
		protected internal virtual void Initialize(System.Xml.XmlElement xmlRecord,Tick record)
		{
			// A wrong element name throws here, and the constructor reports it as an invalid XML
			// quote element.
			if (xmlRecord.Name.ToLower()!="tick") throw new Exception("invalid xml element");
			record.Timestamp=DateTime.Parse(xmlRecord.GetAttribute("timestamp"),CultureInfo.InvariantCulture);
			record._day=byte.Parse(xmlRecord.GetAttribute("day"));
			record._session=char.Parse(xmlRecord.GetAttribute("session"));
			record._price=float.Parse(xmlRecord.GetAttribute("price"),NumberStyles.Float,CultureInfo.InvariantCulture);
			record._size=int.Parse(xmlRecord.GetAttribute("size"));
		}
		protected internal virtual void Parse(byte[] buf,int index,Tick record)
		{
			// Layout from index: the 8-byte DateTime binary form at 0, the day at 8, the session
			// byte at 9, a 4-byte float price at 10 and a 4-byte size at 14, read in the machine's
			// byte order.
			record._timestamp=DateTime.FromBinary(BitConverter.ToInt64(buf,index));
			record._day=buf[index+8];
			record._session=(char)buf[index+9];
			record._price=BitConverter.ToSingle(buf,index+10);
			record._size=BitConverter.ToInt32(buf,index+14);
		}
		#endregion
	}

	/// <summary>
	/// Represents a tick with symbol information
	/// </summary>
	/// <include file='Docs/Tick.xml' path='Tick/Class[@name="TickEx"]/Constructors/ConstructorCSV/*'/>
	/// <include file='Docs/Tick.xml' path='Tick/Class[@name="TickEx"]/Constructors/ConstructorXML/*'/>
	public class TickEx:Tick,ITickEx
	{
		/// <summary>
		/// C# runs this initializer before the base constructor, so an override of Parse or
		/// Initialize called from that constructor can set the symbol without it being reset
		/// afterwards.
		/// </summary>
		private string _symbol=string.Empty;

		public TickEx(string csl):base(csl)
		{
		}

		public TickEx(System.Xml.XmlElement xmlQuote):base(xmlQuote)
		{
		}

		/// <summary>
		/// Returns the symbol and exchange (across multiple exchanges) for this record
		/// </summary>
		public string Symbol
		{
			get
			{
				return _symbol;
			}
		}

		public new IFieldCollection Fields
		{
			get
			{
				return this;
			}
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Six items: the symbol first, then the base fields read through their properties.
			return new object[6] {
									 _symbol,
									 Timestamp,
									 Day,
									 Session,
									 Price,
									 Size
								 }.GetEnumerator();
		}

		#endregion

		#region IFieldCollection Members

		public new object this[string field]
		{
			get
			{
				object res=null;
				switch (field.ToLower())
				{
					case "symbol": res=_symbol;break;
					// Every name other than symbol falls through to the base lookup, which throws
					// on unknown names.
					default: res=base[field];break;
				};
				return res;
			}
		}

		public new object this[int field]
		{
			get
			{
				object res=null;
				// Index 1 is the symbol and every other index shifts down by one into the base
				// lookup. So 2 gives the timestamp and 6 the size, while 0 becomes base index -1
				// and throws.
				switch (field)
				{
					case 1: res=_symbol;break;
					default: res=base[field-1];break;
				}
				return res;
			}
		}

		/// <summary>
		/// Reached only through the interface; a TickEx variable's public FieldNames comes from
		/// Tick and lists five names.
		/// </summary>
		string[] IFieldCollection.FieldNames
		{
			get 
			{
				return new string[6] {
										  "Symbol",
										  "Timestamp",
										  "Day",
										  "Session",
										  "Price",
										  "Size"
									  };
			}
		}

		#endregion

		#region internal stuff

		protected internal override void Parse(string s,Tick record)
		{
			s=s.Trim();
			var items=s.Split(new char[] {',' });
			// Six fields are needed: the symbol, then Tick's five. The symbol is stored and the
			// rest are rejoined with commas for the base Parse, so "X,a,b,c,d,e" is passed on as
			// "a,b,c,d,e".
			if (items.Length<6) throw new Exception("invalid comma separated string");
			_symbol=items[0];
			string s2=string.Format("{0},{1},{2},{3},{4}",
											items[1],
											items[2],
											items[3],
											items[4],
											items[5]);
			for (int i=6;i<items.Length;i++) s2+=","+items[i];
			base.Parse(s2,record);
		}

		protected internal override void Initialize(System.Xml.XmlElement xmlRecord, Tick record)
		{
			// A non-tick element returns here before the base check could throw, leaving every
			// field at its default.
			if (xmlRecord.Name.ToLower()!="tick") return;
			// The symbol is written only when the record is a TickEx; the base then reads the
			// remaining attributes.
			if (record is TickEx) ((TickEx)record)._symbol=xmlRecord.GetAttribute("symbol");
			base.Initialize(xmlRecord, record);
		}

		#endregion
	}
}
