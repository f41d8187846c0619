/*
 * Reads the end of day open, high, low and close that follow the record 3 header, each scaled by
 * _basecode once base.Deserialize has read that header.
 */
using System;

namespace velroria.Parser
{
	/// <summary>
	/// End of day open, high, low and close (record 3, subrecord C).
	/// </summary>
	public class MessageEODOHLC : MessageEOD
	{
		public float Open { get { return _open; } }
		public float High { get { return _high; } }
		public float Low { get { return _low; } }
		public float Close { get { return _close; } }

		public override bool Deserialize(Stream stream)
		{
			// The && chain stops at the first price that fails, so the later prices keep whatever
			// they held before.
			return base.Deserialize(stream)
				&& stream.ExtractFromString(out _open, _basecode) && stream.ExtractFromString(out _high, _basecode)
				&& stream.ExtractFromString(out _low, _basecode) && stream.ExtractFromString(out _close, _basecode);
		}

		protected float _open;
		protected float _high;
		protected float _low;
		protected float _close;
	}
}
