using System;

namespace velroria.Parser
{
	/// <summary>
	/// Implements logic specific to DDF API message record 2 subrecord 0
	/// </summary>
	/// <remarks>
	/// Message class for DDF API Record 2, subrecord 0. Record 2 denotes DDF_Field
	/// messages.  Subrecord 0 specifies a unique type of message in which the element
	/// following the comma specifies the type of field data, and the modifer next to
	/// the element is used to clarify specific data sub-fields (if there are any) to
	/// clearly identify a unique stream of data
	/// </remarks>
	/// <example>
	/// MW,2,75,12345
	/// 
	/// record 2, element 75, modifer 1 - volume (which is the volume figure  of an 
	/// instrument, as identified by the retrieved symbol name)
	/// </example>
	public class Message20 : Parser.Message
	{
		/// <summary>
		/// Accesses the "Element" character as specified by the record 2, subrecord 0 type
		/// message
		/// </summary>
		public char Element { get { return _element; } }

		/// <summary>
		/// Accesses the "Modifier" character as specified by the record 2, subrecord 0 type
		/// message
		/// </summary>
		public char Modifier { get { return _modifier; } }
				
		/// <summary>
		/// Accesses the unsigned 32-bit integer data for the a record 2, subrecord 0 type message
		/// </summary>
		public uint Value { get { return _value; } }

		/// <summary>
		/// Accesses the floating point data for a record 2, subrecord 0 type message
		/// </summary>
		public float FValue { get { return _fvalue; } }

		/// <summary>
		/// After the header and delay, element and modifier are the two bytes after the first ','
		/// in the buffer. They are found by absolute position, not by the cursor.
		/// </summary>
		public override bool Deserialize(Parser.Stream stream)
		{
			bool retValue = false;
			byte delay=0;
			
			retValue = base.Deserialize(stream);
			if (retValue)
			{
				retValue = stream.ExtractFromString(out delay, 2);
				if (retValue)
				{
					ushort start = stream.Find(',');
					
					// A result at or past Size means no comma was found, and the message is
					// rejected.
					if (start < stream.Size)
					{
						
						_delay = (char)delay;
						_element = (char)stream.Buffer[start + 1];
						_modifier = (char)stream.Buffer[start + 2];
					
						// These element codes, and element '0' with modifier '0', '1' or '2',
						// carry prices scaled by the basecode. All other elements carry an
						// unsigned integer. Only one of Value and FValue is set per message.
						if ((_element == '0' && (_modifier == '1' || _modifier == '0' || _modifier == '2')) || _element == '1' || _element == '2' || _element == '3' || _element == '4' || _element == '5' || _element == '6' || _element == 'A' || _element == 'B' || _element == 'D' || _element == 'E')
						{
							retValue = stream.ExtractFromString(out _fvalue, _basecode); 
						}
						else
						{
							retValue = stream.ExtractFromString(out _value);
						}
					}
					else retValue = false;
				}
			}
			return retValue;
		}

		protected char _element;
		protected char _modifier;
		protected uint _value;
		protected float _fvalue;
	}
}
