/*
 * Parses a '%B' book message by reading the record bytes itself from the start of the stream. The
 * message holds an optional '!', a symbol ended by ';', the ask and bid level counts, then that
 * many price and size pairs for asks followed by bids, and finally a base code character. Prices
 * arrive as unsigned integers and are held until the base code is known, then converted to floats.
 */
using System;

namespace velroria.Parser
{
    public class MessageBook : Message
    {
        public float[] AskPrices { get { return _askPrices; } }
        public UInt32[] AskSizes { get { return _askSizes; } }
        public float[] BidPrices { get { return _bidPrices; } }
        public UInt32[] BidSizes { get { return _bidSizes; } }

        public override bool Deserialize(Parser.Stream stream)
        {
            // Reset to the beginning because this parser does not call the base Deserialize. For
            // the same reason it assigns _record, _subrecord and _symbol itself below.
            stream.Current = 0;
            string symbol = "";
            byte retValue = 0, bid = 0, ask = 0, basecode = 0;
            
            bool parsing = stream.Extract(out retValue) && '%' == retValue                  //  parse the message (Leading '%' character
                        && stream.Extract(out retValue) && 'B' == retValue                  //  ..and message subrecord denote a Book message )
                        && ('!' == stream.Buffer[stream.Current] ? stream.Extract(out retValue) : true)     //  Skip over symbol delimter
                        && stream.ExtractFromString(out symbol, 8, (byte)';')       //  ...parse the message retrieved symbol
                        && stream.ExtractFromString(out ask) && stream.ExtractFromString(out bid);
            if (parsing)
            {
                _record = '%';
                _subrecord = 'B';
                _symbol = symbol;

                UInt16 i = 0;
                // Raw integer prices are buffered because the base code that scales them only
                // comes after all the levels.
                UInt32[] askU32 = (ask > 0) ? new UInt32[ask] : null;
                UInt32[] bidU32 = (bid > 0) ? new UInt32[bid] : null;
                _askSizes = (ask > 0) ? new UInt32[ask] : null;
                _bidSizes = (bid > 0) ? new UInt32[bid] : null;

                for (i = 0; parsing && i < ask; i++) parsing = stream.ExtractFromString(out askU32[i]) && stream.ExtractFromString(out _askSizes[i]);
                for (i = 0; parsing && i < bid; i++) parsing = stream.ExtractFromString(out bidU32[i]) && stream.ExtractFromString(out _bidSizes[i]);

                // The base code must be a letter or digit. The value returned by CheckBasecode is
                // what the conversion uses.
                parsing = parsing && stream.Extract(out basecode) && Char.IsLetterOrDigit((char)basecode);
                if (parsing)
                {
                    _basecode = CheckBasecode((char)basecode);
                    _askPrices = (ask > 0) ? new float[ask] : null;
                    _bidPrices = (bid > 0) ? new float[bid] : null;

                    // Conversion runs only after every pair and the base code have parsed. On
                    // failure the price arrays keep what an earlier parse left, while the new size
                    // arrays may be only partly filled. Example: ask 2 and bid 1 means three pairs
                    // are read.
                    for (i = 0; i < ask; i++) _askPrices[i] = Parser.Stream.ConvertToFloat(askU32[i], _basecode);
                    for (i = 0; i < bid; i++) _bidPrices[i] = Parser.Stream.ConvertToFloat(bidU32[i], _basecode);
                }
            }
            
            return parsing;
        }

        protected float[] _askPrices;
        protected UInt32[] _askSizes;
        protected float[] _bidPrices;
        protected UInt32[] _bidSizes;
    }
}
