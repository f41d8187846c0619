namespace velroria.Parser
{
	/// <summary>
	/// Trade with size (record 2, subrecord Z): price and size after the delay.
	/// </summary>
	public class Message2Z : Message
	{
		public float Trade { get { return _trade; } }
		public uint TradeSize { get { return _tradeSize; } }

		/// <summary>
		/// After the header comes a 2-char delay, then the trade price (scaled by basecode) and
		/// then the trade size.
		/// </summary>
		public override bool Deserialize(Stream stream)
		{
			byte delay = 0;
			bool result = base.Deserialize(stream) && stream.ExtractFromString(out delay, 2);
			if (result)
			{
				_delay = (char)delay;
				result = stream.ExtractFromString(out _trade, _basecode) && stream.ExtractFromString(out _tradeSize);
			}
			return result;
		}

		protected float _trade = 0;
		protected uint _tradeSize = 0;
	}
}
