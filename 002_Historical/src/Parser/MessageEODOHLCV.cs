/*
 * Extends the end-of-day parse. Once the base fields parse, it reads open, high, low and close as
 * floats scaled by the base code, then volume as an unsigned integer. It stops at the first field
 * that fails.
 */
using System;

namespace velroria.Parser
{
    public class MessageEODOHLCV : MessageEOD
    {
        public float Open { get { return _open; } }
		public float High { get { return _high; } }
		public float Low { get { return _low; } }
		public float Close { get { return _close; } }
		public UInt32 Volume { get { return _volume; } }

        public override bool Deserialize(Stream stream)
        {
            bool retValue = base.Deserialize(stream);
            // Fields read before a failing one stay set even though false is returned.
            if (retValue)
                retValue = stream.ExtractFromString(out _open, _basecode) && stream.ExtractFromString(out _high, _basecode) && stream.ExtractFromString(out _low, _basecode) && stream.ExtractFromString(out _close, _basecode)
                        && stream.ExtractFromString(out _volume);
            return retValue;
    	}

        protected float _open;
        protected float _high;
        protected float _low;
        protected float _close;
        protected UInt32 _volume;
    }
}
