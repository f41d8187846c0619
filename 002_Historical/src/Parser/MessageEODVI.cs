using System;

namespace velroria.Parser
{
	/// <summary>
	/// End of day volume and open interest (record 3, subrecords I and T).
	/// </summary>
	public class MessageEODVI : MessageEOD
	{
		public UInt32 Volume { get { return _volume; } }
		public UInt32 OpenInterest { get { return _openInterest; } }

		public override bool Deserialize(Stream stream)
		{
			// Both fields are unsigned decimal text read with digits 0. Each read stops at the
			// first non-digit and also consumes that separator.
			return base.Deserialize(stream) && stream.ExtractFromString(out _volume) && stream.ExtractFromString(out _openInterest);
		}

		protected UInt32 _volume;
		protected UInt32 _openInterest;
	}
}
