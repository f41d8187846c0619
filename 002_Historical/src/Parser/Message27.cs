namespace velroria.Parser
{
	///<summary>
	///This class represents a daily trade summary record in the feed.
	///</summary>
	public class Message27  : Message
	{
		/// <summary>
		/// Last trade price of the day.
		/// </summary>
		public float Trade
		{
			get {return _trade;}
		}

		/// <summary>
		/// Size of the last trade of the day.
		/// </summary>
		public uint TradeSize
		{
			get {return _tradeSize;}
		}

		/// <summary>
		/// Extracts the datafields for message 27 from the specified stream.
		/// </summary>
		/// <param name="stream">The stream contains the byte datafield for this message, plus 
		/// optional control codes from the data feed, including the message delimiter.</param>
		/// <returns>True if the deserialization was a success.</returns>
		public override bool Deserialize(Stream stream)
		{
			byte delay = 0;
			// The && chain stops at the first failed read and leaves later fields unread.
			bool result = base.Deserialize(stream) && stream.ExtractFromString(out delay, 2);
			if (result)
			{
				_delay = (char)delay;
                // The price is parsed with _basecode, so it must follow base.Deserialize; trade,
                // then size, must match the order of fields in the stream.
                result = stream.ExtractFromString(out _trade, _basecode) 
					&& stream.ExtractFromString(out _tradeSize);
			}

			return result;
		}

		protected float _trade = 0;
		protected uint _tradeSize = 0;
	}
}
