using System;
using System.Diagnostics;
using System.Xml;

namespace velroria.Parser
{
	/// <summary>
	/// Message that conveys market book information
	/// </summary>
	/// <remarks>
	/// An instance of this class may be sent by the server as a response to a market book
	/// request. A user would not normally instantiate and manipulate this class themselves.
	/// NOTE: XML data will not be compressed and will contain up to 10 price-size pairs.
	/// This style of books still exists and supports ASCII sentinel style values.
	/// This message could also contain a message from the server.
	/// </remarks>
	public class MessageBook2 : MessageBook
	{
		/// <summary>
		/// Extract the quote through the stream object
		/// </summary>
		/// <remarks>
		/// Called by worker thread, extract the packet or message.
		/// All messages must check the stream pointer 'Current' after
		/// each assignment to prevent buffer overruns.
		/// </remarks>
		public override bool Deserialize(velroria.Parser.Stream stream)
		{
			//save for potential store
			_stream = stream;

			//this is an XML message embedded inside an ASCII encoded packet, 
			//we know it is an XML packet because it starts with the characters "%<BOOK",
			//so we don't need to decode any of the bit fields prior
			//to the message byte
			bool result = (37 == stream.Buffer[0] && 60 == stream.Buffer[1] && 66 == stream.Buffer[2] &&
				79 == stream.Buffer[3] && 79 == stream.Buffer[4] && 75 == stream.Buffer[5]);

			//if XML message then parse it
			if (result)
			{
				//at this point we don't care about the ASCII message byte
				byte messageByte = 0;
				
				//position stream past the message byte
				stream.Current = 0;
				// Current is reset so that this consumes the leading '%' and the rest of the
				// buffer is the XML text.
				stream.Extract(out messageByte);

				try
				{
					string xml = System.Text.Encoding.ASCII.GetString(stream.Buffer, (int)stream.Current, (int)stream.RemSize);

					XmlDocument doc = new XmlDocument();
					// A null resolver keeps the document from fetching external DTDs or entities
					// named in the packet.
					doc.XmlResolver = null;
					doc.LoadXml(xml);
					XmlElement root = doc.DocumentElement;

					//extract and save core fields

					_record = '%';

					string mode = "";
					mode = root.GetAttribute("mode");
					_subrecord = (mode.Length > 0) ? mode[0] : '\0';

					_symbol = root.GetAttribute("symbol");

					mode = root.GetAttribute("basecode");
					_basecode = CheckBasecode((mode.Length > 0) ? mode[0] : '\0');

					// A count above 10 is treated as zero, so no ask arrays are built. A missing
					// count attribute throws and rejects the message.
					ushort askCount = ushort.Parse(root.GetAttribute("askcount"));
					if (10 < askCount)
						askCount = 0;

					string[] askSzStrings = root.GetAttribute("asksizes").Split(new char[] { ',' });
					string[] askPrStrings = root.GetAttribute("askprices").Split(new char[] { ',' });

					//if any ask entries we need equal size arrays
					if (0 < askCount && askCount == askSzStrings.Length && askCount == askPrStrings.Length)
					{
						// The arrays are assigned only when the count equals both list lengths.
						// Otherwise this side is left as it was.
						_askPrices = new float[askCount];
						_askSizes = new uint[askCount];

						//convert the strings into integers in the packet sizes array
						for (ushort i = 0; i < askCount; ++i)
						{
							// An empty entry becomes zero. Other entries are integer prices scaled
							// by the basecode.
							_askPrices[i] = (askPrStrings[i].Length > 0)

									//have a value, convert it
									? velroria.Parser.Stream.ConvertToFloat(uint.Parse(askPrStrings[i]), _basecode)

									//else null value
									: 0;

							_askSizes[i] = (askSzStrings[i].Length > 0)
									? uint.Parse(askSzStrings[i])
									: 0;
						}
					}

					// Bids follow the same rules as asks: at most 10 entries and matching list
					// lengths.
					ushort bidCount = ushort.Parse(root.GetAttribute("bidcount"));
					if (10 < bidCount)
						bidCount = 0;

					string[] bidSzStrings = root.GetAttribute("bidsizes").Split(new char[] { ',' });
					string[] bidPrStrings = root.GetAttribute("bidprices").Split(new char[] { ',' });

					//if any bid entries we need equal size arrays
					if (0 < bidCount && bidCount == bidSzStrings.Length && bidCount == bidPrStrings.Length)
					{
						_bidPrices = new float[bidCount];
						_bidSizes = new uint[bidCount];

						//convert the strings into integers in the packet sizes array
						for (ushort i = 0; i < bidCount; ++i)
						{
							_bidPrices[i] = (bidPrStrings[i].Length > 0)

									//have a value, convert it
									? velroria.Parser.Stream.ConvertToFloat(uint.Parse(bidPrStrings[i]), _basecode)

									//else null value
									: 0;

							_bidSizes[i] = (bidSzStrings[i].Length > 0)
									? uint.Parse(bidSzStrings[i])
									: 0;
						}
					}
				}
				catch (Exception e)
				{
					// Any parse failure rejects the message by returning false instead of
					// throwing.
					if (Connection.TraceErrors)
						Trace.TraceError("Error parsing XML contents of MessageBook: {0}", e.Message);

					result = false;
				}
			}

			return result;
		}
	}
}
