/*
 * Parses an OHLC bar sent as XML. It first checks that the buffer starts with '%<', then loads the
 * root element through LoadXmlRoot and reads the bar's day, interval, prices, volume, open
 * interest and closing time from its attributes. Each price goes through Message.PriceAttribute
 * with _basecode. Any exception from loading or parsing is caught, traced when
 * Connection.TraceErrors is set, and turns the result into false, so fields read before the
 * failure keep their new values.
 */
using System;
using System.Globalization;
using System.Xml;

namespace velroria.Parser
{
	/// <summary>
	/// OHLC bar message in XML form (%&lt;OHLC ... /&gt;).
	/// </summary>
	/// <remarks>
	/// Attributes: symbol, basecode, day, interval (seconds), open, high, low, close (scaled by the basecode),
	/// volume, openinterest and time (yyyyMMddHHmmss, end of the bar).
	/// </remarks>
	public class MessageOHLC : Message
	{
		public UInt32 Interval { get { return _interval; } }
		public float Open { get { return _open; } }
		public float High { get { return _high; } }
		public float Low { get { return _low; } }
		public float Close { get { return _close; } }
		public UInt32 Volume { get { return _volume; } }
		public UInt32 OpenInterest { get { return _openInterest; } }

		public override bool Deserialize(Stream stream)
		{
			bool result = '%' == stream.Buffer[0] && '<' == stream.Buffer[1];
			if (result)
			{
				try
				{
					XmlElement root = LoadXmlRoot(stream, 'o');
					// GetAttribute returns an empty string for a missing attribute, so the "0"
					// prefix makes it parse as 0 instead of throwing; "0" + "60" still gives 60.
					_day = UInt16.Parse("0" + root.GetAttribute("day"));
					_interval = UInt32.Parse("0" + root.GetAttribute("interval"));
					_open = PriceAttribute(root, "open", _basecode);
					_high = PriceAttribute(root, "high", _basecode);
					_low = PriceAttribute(root, "low", _basecode);
					_close = PriceAttribute(root, "close", _basecode);
					_volume = UInt32.Parse("0" + root.GetAttribute("volume"));
					_openInterest = UInt32.Parse("0" + root.GetAttribute("openinterest"));
					string value = root.GetAttribute("time");
					// A missing time attribute leaves timestamp at its previous value; a present
					// one must match the fourteen-digit pattern exactly or ParseExact throws and
					// the result is false.
					if (value.Length > 0)
					{
						timestamp = DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
					}
				}
				catch (Exception e)
				{
					if (Connection.TraceErrors)
						System.Diagnostics.Trace.TraceError("Error parsing XML contents of MessageOHLC: {0}", e.Message);
					result = false;
				}
			}
			return result;
		}

		protected UInt32 _interval;
		protected float _open;
		protected float _high;
		protected float _low;
		protected float _close;
		protected UInt32 _volume;
		protected UInt32 _openInterest;
	}
}
