using System;
using System.Globalization;
using System.Xml;

namespace velroria.HistoricalData
{
	/// <summary>
	/// Client side row of historical data
	/// </summary>
	public class Record : IQuote, IFieldCollection
	{
		#region Member variables

		private string _symbol;
		private DateTime _date = DateTime.MinValue;
		private float _open;
		private float _high;
		private float _low;
		private float _close;
		private int _volume;
		private int _openInterest;

		#endregion

		#region Constructors

		/// <summary>
		/// Create a client side record and load data from a comma separated string
		/// </summary>
		/// <param name="csl"></param>
		public Record(string csl)
		{
			// Any failure inside Parse, such as a short string, a bad number or an impossible
			// date, is replaced by this one exception, and the original exception is not kept.
			try
			{
				Parse(csl, this);
			}
			catch { throw new Exception("Invalid comma separated string"); }
		}

		/// <summary>
		/// Create a client side record and load data from an XML element
		/// </summary>
		/// <param name="xmlQuote"></param>
		public Record(XmlElement xmlQuote)
		{
			// Any failure in Initialize, such as a missing date attribute or an unparsable tick
			// price, surfaces as this one exception.
			try
			{
				Initialize(xmlQuote, this);
			}
			catch { throw new Exception("Invalid XML quote element"); }
		}

		#endregion

		#region Implementations of IRecord

		/// <summary>
		/// The symbol of this record
		/// </summary>
		public string Symbol
		{
			get { return _symbol; }
			internal set { _symbol = value; }
		}

		/// <summary>
		/// The date/time of this record
		/// </summary>
		public DateTime Date
		{
			get { return _date; }
			internal set { _date = value; }
		}

		/// <summary>
		/// The open for this record
		/// </summary>
		public float Open
		{
			get { return _open; }
		}

		/// <summary>
		/// The high for this record
		/// </summary>
		public float High
		{
			get { return _high; }
		}

		/// <summary>
		/// The low for this record
		/// </summary>
		public float Low
		{
			get { return _low; }
		}

		/// <summary>
		/// The close for this record
		/// </summary>
		public float Close
		{
			get { return _close; }
		}

		/// <summary>
		/// The volume for this record
		/// </summary>
		public int Volume
		{
			get { return _volume; }
		}

		/// <summary>
		/// The open interest for this record
		/// </summary>
		public int OpenInterest
		{
			get { return _openInterest; }
		}

		#endregion

		#region Implementation of IFieldCollection

		/// <summary>
		/// Exposes the enumerator of the record->fields collection
		/// </summary>
		public IFieldCollection Fields
		{
			get { return this; }
		}

		/// <summary>
		/// IEnumerable implementation for enumeration of the record->fields collection
		/// </summary>
		/// <returns></returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			// Trailing fields are dropped when zero. Open interest appears only when volume is
			// also positive, so a record with open interest but no volume lists six fields. This
			// shape must match FieldNames.
			object[] arr = (_volume > 0)

				//if volume
				? (_openInterest > 0)

					//if open interest
					? new object[] { _symbol, _date, _open, _high, _low, _close, _volume, _openInterest }

					//else no open interest
					: new object[] { _symbol, _date, _open, _high, _low, _close, _volume }
				
				//else no volume
				: new object[] { _symbol, _date, _open, _high, _low, _close };

			return arr.GetEnumerator();
		}

		/// <summary>
		/// The field collection of the record indexed by the field name
		/// </summary>
		public object this[string field]
		{
			get
			{
				object result = null;

				// Names match regardless of case, and an unknown name throws.
				switch (field.ToLower())
				{
					case "symbol": result = _symbol; break;
					case "date": result = _date; break;
					case "open": result = _open; break;
					case "high": result = _high; break;
					case "low": result = _low; break;
					case "close": result = _close; break;
					// Zero or negative volume and open interest read as null, matching their
					// absence from FieldNames.
					case "volume": result = (_volume > 0) ? (object)_volume : null; break;
					case "openinterest": result = (_openInterest > 0) ? (object)_openInterest : null; break;
					default: throw new Exception("Invalid field name");
				}

				return result;
			}
		}

		/// <summary>
		/// The field collection of the record indexed by the field index
		/// </summary>
		public object this[int field]
		{
			get
			{
				object result = null;

				// Index order matches the enumerator and FieldNames, from 0 for symbol through 7
				// for open interest.
				switch (field)
				{
					case 0: result = _symbol; break;
					case 1: result = _date; break;
					case 2: result = _open; break;
					case 3: result = _high; break;
					case 4: result = _low; break;
					case 5: result = _close; break;
					case 6: result = (_volume > 0) ? (object)_volume : null; break;
					case 7: result = (_openInterest > 0) ? (object)_openInterest : null; break;
					default: throw new Exception("Invalid field index");
				}

				return result;
			}
		}

		/// <summary>
		/// A list of field names
		/// </summary>
		public string[] FieldNames
		{
			get
			{
				// This must list the same fields, in the same order, as the enumerator.
				string[] result = (_volume > 0)

					//if volume
					? (_openInterest > 0)

						//if open interest
						? new string[] { "Symbol", "Date", "Open", "High", "Low", "Close", "Volume", "OpenInterest" }

						//else no open interest
						: new string[] { "Symbol", "Date", "Open", "High", "Low", "Close", "Volume" }

					//else no volume
					: new string[] { "Symbol", "Date", "Open", "High", "Low", "Close" };

				return result;
			}
		}

		#endregion

		#region Parsing methods

		/// <summary>
		/// Parse a comma separated string to load data into a Record object
		/// </summary>
		/// <param name="s">String containing a record</param>
		/// <param name="record">Record to receive the field values</param>
		private void Parse(string s, Record record)
		{
			//trim leading and trailing spaces
			s = s.Trim();

			//split string into field strings on comma separators
			string[] fields = s.Split(new char[] { ',' });

			//must have at least three fields
			if (fields.Length < 3)
				throw new Exception("invalid comma separated string");

			//symbol is required
			record._symbol = fields[0];

			//date is required
			string df = fields[1];
			// The date is laid out as MM/DD/YYYY with an optional HH:MM:SS after one separator.
			// Offsets 6-9 feed the year argument of DateTime, 0-1 the month and 3-4 the day.
			int m = int.Parse(df.Substring(6, 4));
			int d = int.Parse(df.Substring(0, 2));
			int y = int.Parse(df.Substring(3, 2));
			// Each time part is read only if the string reaches its second digit: length 13 for
			// the hour at 11-12, 16 for minutes and 19 for seconds. Missing parts become zero.
			int h = (df.Length > 12) ? int.Parse(df.Substring(11, 2)) : 0;
			int n = (df.Length > 15) ? int.Parse(df.Substring(14, 2)) : 0;
			int s2 = (df.Length > 18) ? int.Parse(df.Substring(17, 2)) : 0;
			record._date = new DateTime(m, d, y, h, n, s2);

			//these fields may or may not exist
			if (4 < fields.Length)
			{
				// More than four fields are read as symbol, date, open, high, low and close, then
				// optional volume and open interest. The invariant culture makes the period the
				// decimal separator on every machine.
				record._open = float.Parse(fields[2], CultureInfo.InvariantCulture);
				record._high = float.Parse(fields[3], CultureInfo.InvariantCulture);
				record._low = float.Parse(fields[4], CultureInfo.InvariantCulture);
				record._close = float.Parse(fields[5], CultureInfo.InvariantCulture);

				if (6 < fields.Length)
				{
					record._volume = int.Parse(fields[6]);

					if (7 < fields.Length)
						record._openInterest = int.Parse(fields[7]);
				}
			}
			else
			{
				// Three or four fields are read as symbol, date, close and optional volume, and
				// open, high and low stay zero.
				record._close = float.Parse(fields[2], CultureInfo.InvariantCulture);

				if (3 < fields.Length)
					record._volume = int.Parse(fields[3]);
			}
 		}

		/// <summary>
		/// Initialize the fields of a record object
		/// </summary>
		/// <param name="xmlRecord">XMLElement to extract the record fields from</param>
		/// <param name="record">Record object to receive the fields</param>
		private void Initialize(XmlElement xmlRecord, Record record)
		{
			string s;
			int m, d, y;

			//was this a tick download or EOD
			if (xmlRecord.Name.ToLower() == "tick")
			{
				// Tick elements carry date and time in separate attributes and no symbol, so the
				// symbol stays null. Price is stored as close and size as volume.
				s = xmlRecord.GetAttribute("date");
				m = int.Parse(s.Substring(6, 4));
				d = int.Parse(s.Substring(0, 2));
				y = int.Parse(s.Substring(3, 2));
				
				s = xmlRecord.GetAttribute("time");
				int h = int.Parse(s.Substring(0, 2));
				int n = int.Parse(s.Substring(3, 2));
				int sec = int.Parse(s.Substring(6, 2));

				record._date = new DateTime(m, d, y, h, n, sec);

				record._close = float.Parse(xmlRecord.GetAttribute("price"), CultureInfo.InvariantCulture);
				record._volume = int.Parse(xmlRecord.GetAttribute("size"));
			}
			else
			{
				record._symbol = xmlRecord.GetAttribute("symbol");
				
				string df = xmlRecord.GetAttribute("date");
				m = int.Parse(df.Substring(6, 4));
				d = int.Parse(df.Substring(0, 2));
				y = int.Parse(df.Substring(3, 2));
				int h = (df.Length > 12) ? int.Parse(df.Substring(11, 2)) : 0;
				int n = (df.Length > 15) ? int.Parse(df.Substring(14, 2)) : 0;
				int s2 = (df.Length > 18) ? int.Parse(df.Substring(17, 2)) : 0;
				record._date = new DateTime(m, d, y, h, n, s2);

				// TryParse leaves a missing or unparsable attribute at zero, and a zero volume or
				// open interest then hides that field from the collection.
				float.TryParse(xmlRecord.GetAttribute("open"), NumberStyles.Float, CultureInfo.InvariantCulture, out record._open);
				float.TryParse(xmlRecord.GetAttribute("high"), NumberStyles.Float, CultureInfo.InvariantCulture, out record._high);
				float.TryParse(xmlRecord.GetAttribute("low"), NumberStyles.Float, CultureInfo.InvariantCulture, out record._low);
				float.TryParse(xmlRecord.GetAttribute("last"), NumberStyles.Float, CultureInfo.InvariantCulture, out record._close);
				int.TryParse(xmlRecord.GetAttribute("volume"), out record._volume);
				int.TryParse(xmlRecord.GetAttribute("openinterest"), out record._openInterest);
			}
		}

		#endregion
	}
}
