using System;

namespace velroria
{
	/// <summary>
	/// Defines a book quote (Level 2)
	/// </summary>
	public class BookQuote
	{
		/// <summary>
		/// Every array field is handed out by its getter as the same instance, not a copy, so a
		/// change made through a property is seen by all holders.
		/// </summary>
		protected string _symbol;
		protected char _unitcode;
		protected DateTime _timestamp;
		protected byte[] _source;

		protected float[] _askPrices;
		protected uint[] _askSizes;
		protected float[] _bidPrices;
		protected uint[] _bidSizes;


		#region Properties
		/// <summary>
		/// Contract symbol
		/// </summary>
		public string Symbol
		{
			get	{ return _symbol; }		
			// The setters are internal, so code outside this assembly sees each quote as
			// read-only.
			internal set {  _symbol = value; }
		}

		/// <summary>
		/// Source station and channel codes
		/// </summary>
		public byte[] Source
		{
			get	{ return _source; }
			internal set { _source = value; }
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
		/// UTC quote timestamp
		/// </summary>
		public DateTime Timestamp
		{
			get { return _timestamp; }
			internal set { _timestamp = value; }
		}

		/// <summary>
		/// Ask prices
		/// </summary>
		public float[] AskPrices
		{
			get { return _askPrices; }
			internal set { _askPrices = value; }
		}

		/// <summary>
		/// Ask quantities
		/// </summary>
		public uint[] AskSizes
		{
			get { return _askSizes; }
			internal set { _askSizes = value; }
		}

		/// <summary>
		/// Bid prices
		/// </summary>
		public float[] BidPrices
		{
			get { return _bidPrices; }
			internal set { _bidPrices = value; }
		}

		/// <summary>
		/// Bid quantities
		/// </summary>
		public uint[] BidSizes
		{
			get { return _bidSizes; }
			internal set { _bidSizes = value; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Convert numeric value to text based on numeric format and unit code
		/// </summary>
		/// <param name="value">Numeric value</param>
		/// <param name="format">Numeric format</param>
		/// <returns>Text value</returns>
		public string FormatValue( float value, NumericFormat format )
		{
			// The unit code of this quote is passed along, so one numeric value may format
			// differently for quotes with different unit codes.
			return Quote.FormatValue( value, format, _unitcode );
		}
		#endregion
	}
}
