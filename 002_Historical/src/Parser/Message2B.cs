/*
 * Parses a '#' 'B' end-of-day message: the inherited end-of-day and open, high, low, close and
 * volume fields come first, then the two tag bytes, a two-character delay and the open interest.
 */
using System;

namespace velroria.Parser
{
	public class Message2B : MessageEODOHLCV
    {
		public char Delay { get { return _delay; } }
		public UInt32 OpenInterest { get { return _openInterest; } }
		
		public override bool Deserialize(Stream stream)
		{
			bool retValue = false;
			byte delay=0;
            byte message = 0;
            byte subrecord = 0;
            
			retValue = base.Deserialize(stream)
			    && stream.Extract(out message) && '#' == message
			    && stream.Extract(out subrecord) && 'B' == subrecord
			    && stream.ExtractFromString(out delay, 2) && stream.ExtractFromString(out _openInterest);
		    if (retValue) _delay = (char) delay;
			
			return retValue;
		}
		
		protected UInt32 _openInterest = 0;
    }
}
