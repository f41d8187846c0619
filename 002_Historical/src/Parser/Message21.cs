/*
 * Parses a record 2, subrecord 1 message into eleven price fields and three unsigned counts. Each
 * field also gets a flag that is set when the field arrived as a lone '-' instead of a number.
 * Deserialize runs the base parse first, then reads a two-character delay and a comma. It then
 * walks the fields in a fixed order, so a field is only read once every earlier field has parsed.
 */
using System;

namespace velroria.Parser
{
	/// <summary>
	/// Implements logic specific to DDF API message record 2 subrecord 1
	/// </summary>
	/// <remarks>
	/// Message class for DDF API Record 2, subrecord 1.  Record 2 is a DDF_Field message.
	/// Subrecord 1 specifies that this is a fundamental data message and the fields in the
	/// message represents basic fundamental information for the instrument retrieved, 
	/// including the following: open, high, low, close, etc...
	/// </remarks>
	/// <example>
	/// MQ,2,1,0,3,2759.75,2786.75,2748.25,2774.5,C,2774.75,2774.75,2772.5,3099,0,19342,170,-,-,-,-,-
	/// </example>
	public class Message21 : Parser.Message
	{
		/// <summary>
		/// Prices are converted with the message's base code. Each price means something only when
		/// its matching Delete flag is false; when the flag is true, Deserialize leaves the price
		/// holding whatever it held before.
		/// </summary>
		public float Open1 { get { return _open1; } }
		public float High { get { return _high; } }
		public float Low { get { return _low; } }
		public float Last { get { return _last; } }
		public float Bid { get { return _bid; } }
		public float Ask { get { return _ask; } }
		public float Open2 { get { return _open2; } }
		public float Previous { get { return _previous; } }
		public float Close1 { get { return _close1; } }
		public float Close2 { get { return _close2; } }
		public float Settle { get { return _settle; } }
		
		/// <summary>
		/// Counts are read as plain unsigned integers, with no base code conversion.
		/// </summary>
		public UInt32 PreviousOpenInterest { get { return _previousOpenInterest; } }
		public UInt32 PreviousVolume { get { return _previousVolume; } }
		public UInt32 CurrentVolume { get { return _currentVolume; } }
		
		/// <summary>
		/// A flag is true when the field on the wire was a '-' followed by a non-digit. In that
		/// case the matching value property is not touched by this parse.
		/// </summary>
		public bool DeleteOpen1 { get { return _deleteOpen1; } }
		public bool DeleteHigh { get { return _deleteHigh; } }
		public bool DeleteLow { get { return _deleteLow; } }
		public bool DeleteLast { get { return _deleteLast; } }
		public bool DeleteBid { get { return _deleteBid; } }
		public bool DeleteAsk { get { return _deleteAsk; } }
		public bool DeleteOpen2 { get { return _deleteOpen2; } }
		public bool DeletePrevious { get { return _deletePrevious; } }
		public bool DeleteClose1 { get { return _deleteClose1; } }
		public bool DeleteClose2 { get { return _deleteClose2; } }
		public bool DeleteSettle { get { return _deleteSettle; } }
		public bool DeletePreviousOpenInterest { get { return _deletePreviousOpenInterest; } }
		public bool DeletePreviousVolume { get { return _deletePreviousVolume; } }
		public bool DeleteCurrentVolume { get { return _deleteCurrentVolume; } }
		
		/// <summary>
		/// Returns true only when all fourteen fields have either matched the delete form or parsed
		/// as a value.
		/// </summary>
		public override bool Deserialize(Stream stream)
		{
			bool retValue = false;
			byte delay = 0, message=0;
			
			// 44 is the character code of ',', so a comma must come right after the delay. The &&
			// chain stops at the first failing step, and then _delay is not assigned.
			retValue = base.Deserialize(stream) && stream.ExtractFromString(out delay, 2) && stream.Extract(out message) && 44 == message;
			if (retValue)
			{
				_delay = (char)delay;
				// Reset so that only a complete walk through every nested level can set true. Any
				// field that neither matches the delete form nor parses ends the chain with false.
				retValue = false;
				
				// Each level tests the delete form first. For example, '-,' sets the flag and
				// moves past two bytes. '-2.5' fails the non-digit test, so the flag is false and
				// the text is parsed as a negative number. If the two-byte move fails, the flag is
				// also false and a normal parse is tried. The order is open1, high, low, last,
				// bid, ask, open2, previous, close1, close2, settle, then previous volume before
				// previous open interest, then current volume.
				if( (_deleteOpen1 = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _open1, _basecode) )
				if( (_deleteHigh = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _high, _basecode) )
				if( (_deleteLow = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _low, _basecode) )
				if( (_deleteLast = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _last, _basecode) )
				if( (_deleteBid = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _bid, _basecode) )
				if( (_deleteAsk = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _ask, _basecode) )
				if( (_deleteOpen2 = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _open2, _basecode) )
				if( (_deletePrevious = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _previous, _basecode) )
				if( (_deleteClose1 = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _close1, _basecode) )
				if( (_deleteClose2 = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _close2, _basecode) )
				if( (_deleteSettle= (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _settle, _basecode) )
				if( (_deletePreviousVolume = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _previousVolume) )
				if( (_deletePreviousOpenInterest = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _previousOpenInterest) )
				if( (_deleteCurrentVolume = (stream.Buffer[stream.Current] == '-' && !Char.IsDigit((char)stream.Buffer[stream.Current + 1]) && stream.MoveCurrent(2)) ) || stream.ExtractFromString(out _currentVolume) ) retValue = true;
			}
			// On false, fields before the failing one have been updated while later fields keep
			// their earlier values.
			return retValue;
		}

		protected float _open1;
		protected float _high;
		protected float _low;
		protected float _last;
		protected float _bid;
		protected float _ask;
		protected float _open2;
		protected float _previous;
		protected float _close1;
		protected float _close2;
		protected float _settle;
		protected UInt32 _previousOpenInterest;
		protected UInt32 _previousVolume;
		protected UInt32 _currentVolume;
		/// <summary>
		/// Each flag is reassigned only when parsing reaches its field, so flags past a failure
		/// also keep earlier values.
		/// </summary>
		protected bool _deleteOpen1;
		protected bool _deleteHigh;
		protected bool _deleteLow;
		protected bool _deleteLast;
		protected bool _deleteBid;
		protected bool _deleteAsk;
		protected bool _deleteOpen2;
		protected bool _deletePrevious;
		protected bool _deleteClose1;
		protected bool _deleteClose2;
		protected bool _deleteSettle;
		protected bool _deletePreviousOpenInterest;
		protected bool _deletePreviousVolume;
		protected bool _deleteCurrentVolume;
	}
}
