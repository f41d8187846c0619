/*
 * Parses a timestamp record starting from the stream's beginning. It checks the start delimiter,
 * then '#', then that the last byte is the end delimiter. It then reads fixed-width digit groups
 * for year, month, day, hour, minute and second and builds a DateTime from them.
 */
using System;

namespace velroria.Parser
{
    public class MessageTimestamp : Message
    {
        public DateTime Timestamp { get { return _timestamp; } }

        public override bool Deserialize(Parser.Stream stream)
        {
            bool retValue = false;
            UInt16 year = 0;
            byte recordTag = 0, tag=0, month=0, day=0, hour=0, min=0, sec=0;

            stream.Current = 0;

            // Each part is range-checked before the next is read. A failing part, such as month 13
            // or hour 24, leaves the result false and the previous timestamp unchanged.
            if ( 
                stream.Extract(out recordTag) && (byte)Delimiters.Start == recordTag && 
                stream.Extract(out tag) && '#' == tag && 
                (byte)Delimiters.End == stream.Buffer[stream.Size-1] &&
                stream.ExtractFromString(out year, 4) && year >= 1900 && 
                stream.ExtractFromString(out month, 2) && month > 0 && month <= 12 && 
                stream.ExtractFromString(out day, 2) && day > 0 && day <= 31 &&
                stream.ExtractFromString(out hour, 2) && hour < 24 && 
                stream.ExtractFromString(out min, 2) && min < 60 &&
                stream.ExtractFromString(out sec, 2) && sec < 60
                )
            {
                _timestamp = new DateTime(year, month, day, hour, min, sec);
                // Only the record is set here; no subrecord or symbol is assigned.
                _record = '#';
                retValue = true;
            }
            
            return retValue;
        }   

        protected DateTime _timestamp;
    }
}
