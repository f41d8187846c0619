using System;
using System.Xml;

namespace velroria.Parser
{
	/// <summary>
	/// Cumulative volume message in XML form (%&lt;CV ... /&gt;).
	/// </summary>
	/// <remarks>
	/// Attributes: symbol, basecode, last, lastsize, lastvolume, increment, date (yyyymmdd),
	/// prices and volumes (comma lists, prices scaled by the basecode).
	/// </remarks>
	public class MessageVolume2 : MessageVolume
	{
		public override bool Deserialize(Stream stream)
		{
			bool result = '%' == stream.Buffer[0] && '<' == stream.Buffer[1];
			if (result)
			{
				try
				{
					XmlElement root = LoadXmlRoot(stream, 'c');
					// The "0" prefix parses a missing attribute as 0.
					_lastSize = UInt32.Parse("0" + root.GetAttribute("lastsize"));
					_lastVolume = UInt32.Parse("0" + root.GetAttribute("lastvolume"));
					_increment = UInt16.Parse("0" + root.GetAttribute("increment"));

					// Empty entries are dropped, so "10,,20" yields two prices.
					string[] prices = root.GetAttribute("prices").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					string[] volumes = root.GetAttribute("volumes").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					// Count is the shorter of the two lists, and the extra entries of the longer
					// list are ignored.
					_count = (UInt32)Math.Min(prices.Length, volumes.Length);
					UInt32[] rawPrices = new UInt32[_count];
					_volumes = new UInt32[_count];
					for (int i = 0; i < _count; i++)
					{
						rawPrices[i] = UInt32.Parse(prices[i]);
						_volumes[i] = UInt32.Parse(volumes[i]);
					}
					// SetValues scales with _basecode as it stands after the root is loaded, so it
					// runs last. A negative last or date throws.
					SetValues(UInt32.Parse("0" + root.GetAttribute("last")), UInt32.Parse("0" + root.GetAttribute("date")), rawPrices);
				}
				catch (Exception e)
				{
					if (Connection.TraceErrors)
						System.Diagnostics.Trace.TraceError("Error parsing XML contents of MessageVolume: {0}", e.Message);
					result = false;
				}
			}
			return result;
		}
	}
}
