using System;

namespace velroria.Parser
{
	/// <summary>
	/// Cumulative volume message (%C): volume traded at each price of the day.
	/// </summary>
	/// <remarks>
	/// %C SYMBOL , last , lastsize , lastvolume , increment , yyyymmdd , count , { price , volume , } basecode
	/// Prices are integers scaled by the basecode, which ends the message.
	/// </remarks>
	public class MessageVolume : Message
	{
		public float Last { get { return _last; } }
		public UInt32 LastSize { get { return _lastSize; } }
		public UInt32 LastVolume { get { return _lastVolume; } }
		public UInt16 Increment { get { return _increment; } }
		public DateTime Date { get { return _date; } }
		public UInt32 Count { get { return _count; } }
		public float[] Prices { get { return _prices; } }
		public UInt32[] Volumes { get { return _volumes; } }

		public override bool Deserialize(Stream stream)
		{
			// Parsing always starts at byte 0.
			stream.Current = 0;
			string symbol = "";
			byte value = 0;
			UInt32 last = 0, date = 0;
			// The symbol is read up to the first comma, at most 44 characters. Each numeric field
			// read with digits 0 also consumes the comma after it.
			bool parsing = stream.Extract(out value) && '%' == value
						&& stream.Extract(out value) && 'C' == value
						&& stream.ExtractFromString(out symbol, 44, (byte)',')
						&& stream.ExtractFromString(out last) && stream.ExtractFromString(out _lastSize)
						&& stream.ExtractFromString(out _lastVolume) && stream.ExtractFromString(out _increment)
						&& stream.ExtractFromString(out date) && stream.ExtractFromString(out _count);
			// The arrays are sized from the count field before the pairs are read. A message
			// holding fewer pairs than count fails in the loop.
			UInt32[] prices = parsing ? new UInt32[_count] : null;
			_volumes = parsing ? new UInt32[_count] : null;
			for (UInt32 i = 0; parsing && i < _count; i++)
			{
				parsing = stream.ExtractFromString(out prices[i]) && stream.ExtractFromString(out _volumes[i]);
			}
			// The basecode is the single byte after the last pair, and it must be a letter or
			// digit.
			parsing = parsing && stream.Extract(out value) && Char.IsLetterOrDigit((char)value);
			// Symbol, record and basecode are set only on success. Size, volume, increment and
			// count are written straight to the fields even when parsing fails.
			if (parsing)
			{
				_record = '%';
				_subrecord = 'C';
				_symbol = symbol;
				// The basecode must be stored before SetValues, which scales every price with it.
				_basecode = CheckBasecode((char)value);
				SetValues(last, date, prices);
			}
			return parsing;
		}

		/// <summary>
		/// Converts the raw last price, date and prices with the basecode.
		/// </summary>
		protected void SetValues(UInt32 last, UInt32 date, UInt32[] prices)
		{
			_last = Stream.ConvertToFloat(last, _basecode);
			// The date is yyyymmdd as one integer: year = date / 10000, month = date / 100 % 100,
			// day = date % 100. Zero gives default(DateTime), and an impossible month or day
			// throws.
			_date = (date > 0) ? new DateTime((int)(date / 10000), (int)(date / 100 % 100), (int)(date % 100)) : default(DateTime);
			_prices = new float[prices.Length];
			for (int i = 0; i < prices.Length; i++)
			{
				_prices[i] = Stream.ConvertToFloat(prices[i], _basecode);
			}
		}

		protected float _last;
		protected UInt32 _lastSize;
		protected UInt32 _lastVolume;
		protected UInt16 _increment;
		protected DateTime _date;
		protected UInt32 _count;
		protected float[] _prices;
		protected UInt32[] _volumes;
	}
}
