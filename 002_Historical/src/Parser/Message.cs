/*
 * Turns framed feed messages held in a Stream into typed fields such as symbol, record codes,
 * prices and sizes. Message.Deserialize checks the framing bytes and reads a fixed header, and
 * takes day and session from the trailer just before the end byte. Message28 runs that header
 * parse first and then reads delay, bid and ask from the same read position. MessageRefresh has
 * its own parse for comma-separated '%' messages. Prices arrive as integers and are scaled by the
 * basecode through Stream.ConvertToFloat; LoadXmlRoot and PriceAttribute do the same work for XML
 * payloads.
 */
using System;
using System.IO;
using System.Xml;

namespace velroria
{
    namespace Parser
    {
        /// <summary>
        ///  DDF Message Base Class.
        /// </summary>
        public class Message
        {
            /// <summary>
            /// Byte values used for framing: Start must be the first byte and End the last byte of
            /// a normal message, and FixedEnd must follow the subrecord byte in the fixed header.
            /// </summary>
            public enum Delimiters
            { 
                Start = 1,    // Message start delimiter <1>
                End = 3,        // Normal message end delimiter <3>
                FixedEnd = 2    // Fixed message end delimiter <2>
            }

            protected String  _symbol;
            protected char      _basecode = '\0';
            protected UInt16    _day = 0;
            protected char      _delay = '\0';
            protected char      _exchange = '\0';
            protected char      _record = '\0';
            protected char      _session = '\0';
            protected char      _subrecord = '\0';
            /// <summary>
            /// Set by Deserialize(Stream) and LoadXmlRoot, or through the Stream property; the
            /// parameterless Deserialize parses whatever this holds.
            /// </summary>
            protected Stream    _stream = null;
            /// <summary>
            /// Only reachable through the Timestamp property; MessageRefresh declares its own
            /// Timestamp, which hides this one.
            /// </summary>
            protected DateTime  timestamp = default(DateTime);

            /// <summary>
            /// Symbol name.
            /// </summary>
            public String Symbol
            { 
                get{ return _symbol; }
            }

            /// <summary>
            /// Symbol basecode.
            /// </summary>
            public char Basecode
            {
                get { return _basecode; }
            }

            /// <summary>
            /// Day code.
            /// </summary>
            public UInt16 Day
            { 
                get{ return _day ; }
            }

            /// <summary>
            /// Delay indicator.
            /// </summary>
            public char Delay
            { 
                get{ return _delay; }
            }

            /// <summary>
            /// Exchange code.
            /// </summary>
            public char Exchange
            { 
                get{ return _exchange; }
            }

            /// <summary>
            /// Record type.
            /// </summary>
            public char Record // raw char
            { 
                get{ return  _record; }
            }

            /// <summary>
            /// Subrecord type.
            /// </summary>
            public char Subrecord // raw char
            {
                get { return _subrecord; }
            }
                
            /// <summary>
            /// Session name.
            /// </summary>
            public char Session
            { 
                get{ return _session; }
            }

            /// <summary>
            /// DDF stream of binary data.
            /// </summary>
            public Stream Stream
            {
                get { return _stream; }
                set { _stream = value; }
            }

            /// <summary>
            /// Message timestamp.
            /// </summary>
            public DateTime Timestamp
            {
                get { return timestamp; }
                set { timestamp = value; }
            }

            /// <summary>
            /// Checks the basecode.
            /// </summary>
            /// <param name="basecode"></param>
            /// <returns>Returns the passed basecode.</returns>
            public char CheckBasecode(char basecode)
            {
                // Every basecode assignment in these classes goes through here, and the value
                // comes back unchanged.
                return basecode;
            }

            /// <summary>
            /// Fills in the data member of a message according to the contents of the stream.
            /// </summary>
            /// <returns>False if parsing fails.</returns>
            public bool Deserialize()
            {
                // A virtual call, so a subclass override parses _stream; _stream must be set first
                // or the base parse returns false.
                return Deserialize(_stream);
            }

            public virtual bool Deserialize(Stream stream)
            {
                bool  bRet = false;
                if(stream != null)
                {
                    _stream = stream;
                    // Rewinds to the start so a message can be parsed again, or by a subclass
                    // after a base parse.
                    stream.Current = 0;
                    // The outer check needs byte 0 to be 1 and the last byte of Buffer to be 3
                    // before any header field is read.
                    byte bMsgStartDelimiter = 0;

                    // Message start delimiter
                    if(stream.Extract(out bMsgStartDelimiter) && Delimiters.Start == (Delimiters)bMsgStartDelimiter &&
                      (byte)Delimiters.End == stream.Buffer[(int)stream.Size - 1])
                    {
                        // Symbol field
                        String  strSymbol = "";
                        // Header order after the start byte: record byte, symbol of up to 12 bytes
                        // ending at ',', subrecord, a byte that must equal 2, basecode, exchange.
                        // Because of &&, the first failed extraction stops the chain and no field
                        // is assigned.
                        byte    bRecord = 0;
                        byte    bSubrecord = 0;
                        byte    bBasecode = 0;
                        byte    bExchange = 0;
                        if(stream.Extract( out bRecord) && 
                            stream.ExtractFromString(out strSymbol, 12, (byte)',') &&
                            stream.Extract(out bSubrecord) &&
                            stream.Extract(out bMsgStartDelimiter) && (byte)Delimiters.FixedEnd == bMsgStartDelimiter &&
                            stream.Extract(out bBasecode) &&
                            stream.Extract(out bExchange)
                            )
                        {
                            _symbol = strSymbol;
                            _record = (char)bRecord;
                            _subrecord = (char)bSubrecord;
                            _basecode = CheckBasecode((char)bBasecode);
                            _exchange = (char)bExchange;
                            // Day and session sit just before the end byte. For a buffer ending in
                            // '5','G',3, day is 5 and session is 'G'.
                            _day = DayCodeToDay((char)stream.Buffer[(int)stream.Size - 3]);
                            _session  = (char)stream.Buffer[(int)stream.Size - 2];
                            // Cleared here because only Message28 reads a delay byte, after this
                            // header.
                            _delay = '\0';
                            // Sequential extraction leaves the read position just after the
                            // exchange byte, which is where Message28 carries on.
                            bRet = true;
                        }
                    }
                }
                return bRet;
            }

            /// <summary>
            /// Loads the XML of a '%&lt;' message (after the '%'), reads its symbol and basecode, and returns its root element.
            /// </summary>
            protected XmlElement LoadXmlRoot(Stream stream, char subrecord)
            {
                _stream = stream;
                XmlDocument doc = new XmlDocument();
                // With no resolver, external references in the document are not fetched while
                // loading.
                doc.XmlResolver = null;
                // Skips byte 0 (the '%') and decodes the rest of the buffer as ASCII XML.
                doc.LoadXml(System.Text.Encoding.ASCII.GetString(stream.Buffer, 1, stream.Size - 1));
                XmlElement root = doc.DocumentElement;
                _record = '%';
                _subrecord = subrecord;
                _symbol = root.GetAttribute("symbol");
                string basecode = root.GetAttribute("basecode");
                // A missing or empty basecode attribute yields '\0'.
                _basecode = CheckBasecode((basecode.Length > 0) ? basecode[0] : '\0');
                return root;
            }

            /// <summary>
            /// Price attribute of an XML message, an integer scaled by the basecode (empty is 0).
            /// </summary>
            internal static float PriceAttribute(XmlElement element, string name, char basecode)
            {
                // The "0" prefix makes an empty attribute parse as 0 ("125" becomes "0125", which
                // is 125). A non-numeric or too-large value makes UInt32.Parse throw instead of
                // returning a default.
                return Stream.ConvertToFloat(UInt32.Parse("0" + element.GetAttribute(name)), basecode);
            }

            /// <summary>
            /// Maps a day code to a day of the month: '1'-'9' give 1-9, '0' gives 10, and 'A'-'U'
            /// give 11-31 ('C' gives 'C' - 'A' + 11 = 13). Any other character gives 0.
            /// </summary>
            protected static UInt16 DayCodeToDay(char daycode)
            {
                UInt16 nRet = 0;
                if(daycode == '0') nRet = 10; 
                else if (daycode >= '1'  && daycode <= '9') nRet = (UInt16)(daycode - '0');
                else if (daycode >= 'A'  && daycode <= 'U') nRet = (UInt16)(daycode + 11 - 'A');
                return nRet;
            }
        } // end of Message class

        /// <summary>
        /// Subrecord 'R', 'S' and 'I'.
        /// </summary>
        public class MessageRefresh : Message
        {
            /// <summary>
            /// The scaled prices are computed together once the basecode at the end of the message
            /// has been read.
            /// </summary>
            protected float     _last;
            /// <summary>
            /// Filled from the last-tick-delta field and scaled like the other prices.
            /// </summary>
            protected float     _last_t;
            protected float     _open;
            protected float     _high;
            protected float     _low;
            protected float     _previous;  // Previous Day's High, Low, Open or Close Prices
            protected float     _bid;       // Bid price
            protected UInt32    _bidSize;   // Bid size
            protected float     _ask;       // Offerprice
            protected UInt32    _askSize;   // Offer size
            protected UInt32    _volume;    // Accumulated volume
            protected UInt32    _yvolume;
            protected UInt32    _openInterest;
            /// <summary>
            /// Shadows the base timestamp field; the Timestamp property below hides
            /// Message.Timestamp, so which value you get depends on the reference type.
            /// </summary>
            protected DateTime  _timestamp;
            /// <summary>
            /// Never written by Deserialize; it changes only through the setter.
            /// </summary>
            protected bool      _recovery;

            public float Last
            { 
                get{ return _last;}
            }

            public float Last_t
            { 
                get{ return _last_t; }
            }

            public float Open
            { 
                get{ return _open; }
            }

            public float High
            { 
                get{ return _high; }
            }

            public float Low
            { 
                get{ return _low; }
            }

            public float Previous
            { 
                get{ return _previous; }
            }

            public float Bid
            { 
                get{ return _bid; }
            }

            public UInt32 BidSize
            {
                get { return _bidSize; }
            }

            public float Ask
            { 
                get{ return _ask; }
            }

            public UInt32 AskSize
            { 
                get{ return _askSize; }
            }

            public UInt32 Volume
            {
                get { return _volume; }
            }

            public UInt32 YVolume
            {
                get { return _yvolume; }
            }

            public UInt32 OpenInterest
            {
                get { return _openInterest; }
            }

            /// <summary>
            /// Declared without override, so a caller holding a Message reference gets the base
            /// timestamp and not this one.
            /// </summary>
            public DateTime Timestamp
            {
                get { return _timestamp; }
            }

            public bool Recovery
            { 
                get{ return _recovery; }
                set { _recovery = value; }
            }

            /// <summary>
            /// Does not call the base parse and does not store the stream in _stream. It expects
            /// '%', then subrecord 'R', 'S' or 'I', then a symbol of up to 8 bytes ending at ','.
            /// </summary>
            public override bool Deserialize(Stream stream)
            {
                stream.Current = 0;
                String strSymbol = "";
                byte bSubrecord = 0;
                bool bRet = (stream.Extract(out bSubrecord) && (byte)'%' == bSubrecord &&
                             stream.Extract(out bSubrecord) &&
                             (bSubrecord == 'R' || bSubrecord == 'S' || bSubrecord == 'I') &&
                             stream.ExtractFromString(out strSymbol, 8, (byte)',')
                            );
                if(bRet)
                {
                    _record = '%';
                    _subrecord = (char)bSubrecord;
                    // Record, subrecord and symbol are set even if the body below fails to parse.
                    _symbol    = strSymbol;

                    String  strTimestamp;
                    byte    bBasecode = 0, 
                            bHour = 0, 
                            bMinute = 0;
                    UInt32  uiLast = 0, 
                            uiOpen = 0, 
                            uiHigh = 0, 
                            uiLow = 0, 
                            uiPrevious = 0, 
                            uiBid = 0, 
                            uiAsk = 0, 
                            uiLastTickDelta = 0;
                    // Body fields in wire order: last, a 10-byte timestamp string that is read but
                    // not used, open, high, low, previous, hour, minute, bid, bid size, ask, ask
                    // size, last tick delta, volume, yesterday's volume, open interest, then one
                    // basecode byte that must be a letter or digit. Sizes and volumes go straight
                    // into fields, so a failure partway through can leave some of them updated
                    // while the prices keep their old values.
                    bRet = ( 
                            stream.ExtractFromString(out uiLast) &&
                            stream.ExtractFromString(out strTimestamp, 10, (byte)',') &&
                            stream.ExtractFromString(out uiOpen) &&
                            stream.ExtractFromString(out uiHigh) &&
                            stream.ExtractFromString(out uiLow) &&
                            stream.ExtractFromString(out uiPrevious) &&
                            stream.ExtractFromString(out bHour) &&
                            stream.ExtractFromString(out bMinute) &&
                            stream.ExtractFromString(out uiBid) &&
                            stream.ExtractFromString(out _bidSize) &&
                            stream.ExtractFromString(out uiAsk) &&
                            stream.ExtractFromString(out _askSize) &&
                            stream.ExtractFromString(out uiLastTickDelta) &&
                            stream.ExtractFromString(out _volume) &&
                            stream.ExtractFromString(out _yvolume) &&
                            stream.ExtractFromString(out _openInterest) &&
                            stream.Extract(out bBasecode) &&
                            Char.IsLetterOrDigit((char)bBasecode)
                            );
                    if(bRet)
                    {
                        // Date and seconds come from the local clock at parse time; only hour and
                        // minute come from the message.
                        _timestamp = DateTime.Now;
                        // Out-of-range values are set to zero, so hour 25 becomes 0 and minute 75
                        // becomes 0, which keeps the DateTime constructor from throwing.
                        if(bHour > 23) bHour = 0;
                        if(bMinute > 59) bMinute = 0;
                        _timestamp = new DateTime(_timestamp.Year, _timestamp.Month, _timestamp.Day, 
                                        (int)bHour, (int)bMinute, _timestamp.Second);             
                        // The basecode is the last field in the message, so all price scaling has
                        // to wait until here.
                        _basecode = CheckBasecode((char)bBasecode);
                        _last = Stream.ConvertToFloat(uiLast, _basecode);
                        _open = Stream.ConvertToFloat(uiOpen, _basecode);
                        _high = Stream.ConvertToFloat(uiHigh, _basecode);
                        _low  = Stream.ConvertToFloat(uiLow, _basecode);
                        _previous = Stream.ConvertToFloat(uiPrevious, _basecode);
                        _bid  = Stream.ConvertToFloat(uiBid, _basecode);
                        _ask  = Stream.ConvertToFloat(uiAsk, _basecode);
                        _last_t = Stream.ConvertToFloat(uiLastTickDelta, _basecode);  
                    }
                }
                return bRet;
            }
        } // end of MessageRefresh class

        /// <summary>
        /// Bid and ask message.
        /// </summary>
        public class Message28 : Message
        {
            /// <summary>
            /// Prices are scaled by the basecode taken from the base header; sizes are raw counts.
            /// </summary>
            protected float     _ask;      // Offer price
            protected UInt32    _askSize;  // Offer size
            protected float     _bid;      // Bid price
            protected UInt32    _bidSize;  // Bid size

            public float Ask
            { 
                get{ return _ask; }
            }

            public UInt32 AskSize
            { 
                get{ return _askSize; }
            }

            public float Bid
            { 
                get{ return _bid; }
            }

            public UInt32 BidSize
            { 
                get{ return _bidSize; }
            }

            public override bool Deserialize(Stream stream)
            {
                byte    bDelay = 0;
                // The delay field is read only after the base header succeeds, continuing from
                // where that parse left off.
                bool bRet = base.Deserialize(stream) && stream.ExtractFromString(out bDelay, 2);
                if(bRet)
                {
                    // Replaces the '\0' the base parse stored.
                    _delay = (char)bDelay;
                    // Order matters: bid, bid size, ask, ask size. The price overloads take
                    // _basecode, which the base parse has just set.
                    bRet = stream.ExtractFromString(out _bid, _basecode) &&
                           stream.ExtractFromString(out _bidSize) &&
                           stream.ExtractFromString(out _ask, _basecode) &&
                           stream.ExtractFromString(out _askSize);
                } 
                return bRet;
            }
        } // end of Message28 class
    } // end of Parser namespace
}
