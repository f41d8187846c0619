/*
 * Turns one framed byte block into a typed message object by choosing a class from the leading
 * bytes and then letting that object deserialize the whole block. Blocks framed by
 * Message.Delimiters.Start and End are one of two kinds. With '#' as the second byte they are
 * timestamp messages; otherwise a plain Message reads the header, and its Record and Subrecord
 * characters select the subclass. Blocks starting with '%' pick a class from the second byte, or
 * from the third byte after '<'. Malformed or unknown input throws, while some recognized record
 * kinds return null, so callers must handle both outcomes.
 */
namespace velroria.Parser
{
	using System;

	public static class MessageParser
	{
		public static Message ParseMessage(Stream stream)
		{
			Message ddf = null;
			string msgType = "";

			// At least two bytes are needed for the checks on the first and last bytes.
			if(stream.Size < 2)
			{
				throw new Exception("Invalid message - size too small (< 2).");
			}

			if((byte)Message.Delimiters.Start == stream.Buffer[0] && (byte)Message.Delimiters.End == stream.Buffer[stream.Size - 1])
			{
				if('#' == stream.Buffer[1])
				{
					ddf = new MessageTimestamp();
					msgType = "MessageTimestamp";
				}
				else
				{
					// check header start and end bytes
					Message dm  = new Message();
	
					// The header is parsed here only to read Symbol, Record and Subrecord. The
					// chosen subclass reads the full stream again below.
					if(dm.Deserialize(stream))
					{
						if(!string.IsNullOrEmpty(dm.Symbol))
						{
							string symbol = dm.Symbol;
							for(int i = 0; i < symbol.Length; i++)
							{
								// The symbol must be printable ASCII, 0x20 to 0x7E; any other
								// character rejects the whole message.
								if(symbol[i] < '\u0020' || symbol[i] >= '\u007f')
								{
									throw new Exception("invalid message - symbol contains invalid characters");
								}
							}
						}

						switch (dm.Record)
						{
							case ('2'):
								switch (dm.Subrecord)
								{
									case ('0'):
										ddf = new Message20();
										msgType = "Message20";
									break;

									case ('1'):
										ddf = new Message21();
										msgType = "Message21";
									break;

									case ('2'):
										ddf = new Message21();
										msgType = "Message22";
									break;

									case ('3'):
										ddf = new Message21();
										msgType = "Message23";
									break;

									case ('4'):
										ddf = new Message21();
										msgType = "Message24";
									break;

									case ('5'):
										// Recognized subrecords with no class leave ddf null, so
										// the method returns null without an error. msgType is
										// used only in the failure message.
										ddf = null;
										msgType = "Message25";
									break;

									case ('6'):
										ddf = new Message21();
										msgType = "Message26";
									break;

									case ('R'):
										ddf = new Message21();
										msgType = "Message26";
									break;

									case ('7'):
										ddf = new Message27();
										msgType = "Message27";
									break;

									case ('8'):
										ddf = new Message28();
										msgType = "Message28";
									break;

									case ('9'):
										ddf = null;
										msgType = "Message29";
									break;

									case ('A'):
										ddf = new Message2A();
										msgType = "Message2A";
									break;

									case ('E'):
										ddf = null;
										msgType = "Message2E";
									break;

									case ('F'):
										ddf = null;
										msgType = "Message2F";
									break;

									case ('Z'):
										ddf = new Message2Z();
										msgType = "Message2Z";
									break;

									default:
										ddf = null;
										msgType = "MessageUnsupportedSubrecord";

									break;
								}
							break;

							case ('3'):
								switch (dm.Subrecord)
								{
									case ('B'):
										ddf = new Message3B();
										msgType = "Message3B";
									break;

									case ('C'):
										ddf = new MessageEODOHLC();
										msgType = "MessageEODOHLC";
									break;

									case ('I'):
										ddf = new MessageEODVI();
										msgType = "MessageEODVI";
									break;

									case ('S'):
										ddf = new MessageEODOHLCV();
										msgType = "MessageEODOHLCV";
									break;

									case ('T'):
										ddf = new MessageEODVI();
										msgType = "MessageEODVI";
									break;

									case ('V'):
										ddf = null;
										msgType = "Message3V";
									break;

									default:
										ddf = null;
										msgType = "MessageUnsupportedSubrecord";
									break;
								}
							break;
						
							default:
								ddf = null;
								msgType = "MessageUnsupportedRecord";
							break;
						}	// switch
					}
					else
					{
						throw new Exception("Deserialization of DDF message failed.");
					}

					dm.Stream = null;	// don't need header anymore
				}
			}
			else if('%' == stream.Buffer[0] && stream.Size >= 4)
			{
				// The '%' form needs at least four bytes; shorter blocks fall through to the
				// Invalid message error.
				char msgType2 = (char)stream.Buffer[1];
	
				switch (msgType2)
				{
					// jerq message
					case 'R':
						ddf = new MessageRefresh();
						msgType = "MessageRefresh";
					break;

					case 'S':
						ddf = new MessageRefresh();
						msgType = "MessageRefresh";
					break;

					case 'I':
						ddf = new MessageRefresh();
						msgType = "MessageRefresh";
					break;

					case 'B':
						ddf = new MessageBook();
						msgType = "MessageBook";
					break;

					case 'C':
						ddf = new MessageVolume();
						msgType = "MessageVolume";
					break;

					case '<':
						// After '<', the third byte picks the class, compared without regard to
						// case.
						switch (char.ToLower((char)stream.Buffer[2]))
						{		   
							case 'q':
								ddf = new MessageRefresh2();
								msgType = "MessageRefresh2";
							break;

							case 'b':
								ddf = new MessageBook2();
								msgType = "MessageBook2";
							break;

							case 'c':
								ddf = new MessageVolume2();
								msgType = "MessageVolume2";
							break;

							case 'o':
								ddf = new MessageOHLC();
								msgType = "MessageOHLC";
							break;

							default:
								throw new Exception("Unknown/unsupported JERQ message.");
						}
					break;
	
					default:
						throw new Exception("Unknown/unsupported JERQ message.");
				}
			}
			else
			{
				throw new Exception("Invalid message");
			}

			if(ddf != null)
			{
				if(ddf.Deserialize(stream))
				{
					// The stream's timestamp replaces the message's own only when it was set, with
					// DateTime.MinValue meaning unset.
					if(stream.Timestamp != DateTime.MinValue)
					{
						ddf.Timestamp = stream.Timestamp;
					}
				}
				else
				{
					// A Message3B that fails to deserialize is dropped and null is returned; every
					// other failure throws with the type name.
					if(ddf is Message3B)
					{
						ddf = null;
					}
					else
					{
						throw new Exception("Deserialization of message type '" + msgType + "' failed.");
					}
				}
			}

			return ddf;
		}
	}
}
