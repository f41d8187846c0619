namespace velroria.Parser
{
    /// <summary>
    /// Message class for DDF Plus Message 2A: Real-Time Consolidated Quote
    /// </summary>
    public class Message2A : Message
    {
        /// <summary>
        /// Last book ask price
        /// </summary>
        protected float _ask = 0;
        /// <summary>
        /// Last book ask size
        /// </summary>
        protected uint _askSize = 0;
        /// <summary>
        /// Last book bid price
        /// </summary>
        protected float _bid = 0;
        /// <summary>
        /// Last book bid size
        /// </summary>
        protected uint _bidSize = 0;
        /// <summary>
        /// Last trade price
        /// </summary>
        protected float _trade = 0;
        /// <summary>
        /// Last trade size
        /// </summary>
        protected uint _tradeSize = 0;
        /// <summary>
        /// Cumulative Volume
        /// </summary>
        protected uint _volume = 0;

        /// <summary>
        /// Last book ask price
        /// </summary>
        public float Ask { get { return _ask; } }
        /// <summary>
        /// Last book ask size
        /// </summary>
        public uint AskSize { get { return _askSize; } }
        /// <summary>
        /// Last book bid price
        /// </summary>
        public float Bid { get { return _bid; } }
        /// <summary>
        /// Last book bid size
        /// </summary>
        public uint BidSize { get { return _bidSize; } }
        /// <summary>
        /// Last trade price
        /// </summary>
        public float Trade { get { return _trade; } }
        /// <summary>
        /// Last trade size
        /// </summary>
        public uint TradeSize { get { return _tradeSize; } }
        /// <summary>
        /// Cumulative Volume
        /// </summary>
        public uint Volume { get { return _volume; } }

        public override bool Deserialize(Stream stream)
        {
            byte delay = 0;
            // The base header is read first. The delay follows as a 2-character field, and &&
            // stops at the first extraction that fails.
            bool validdata = (base.Deserialize(stream)
                && stream.ExtractFromString(out delay, (ushort)2));
            if(validdata)
            {
                // The delay byte is stored as a char.
                _delay = (char)delay;
                // Prices are read with _basecode and sizes without it, in the fixed order bid, bid
                // size, ask, ask size, trade, trade size, volume. If a read fails partway, earlier
                // fields may already be overwritten.
                validdata = (stream.ExtractFromString(out _bid,  _basecode)
                          && stream.ExtractFromString(out _bidSize)
                          && stream.ExtractFromString(out _ask,  _basecode)
                          && stream.ExtractFromString(out _askSize)
                          && stream.ExtractFromString(out _trade, _basecode)
                          && stream.ExtractFromString(out _tradeSize)
                          && stream.ExtractFromString(out _volume));
            }
            // False means the header, the delay or a field could not be read; the field values
            // should not be relied on then.
            return (validdata);
        }
    }
}
