/*
 * Parses a depth message into up to ten ask levels and ten bid levels. After the base parse it
 * reads the bid count and ask count, each a single character from '0' to '9' or 'A' for ten. It
 * sizes the four arrays from these counts. It then reads each level as a price, an uppercase
 * letter tag and a size, where the tag picks the side and the slot.
 */
using System;

namespace velroria.Parser
{
    public class Message3B : Message
    {
        /// <summary>
        /// A count is nonzero only when both arrays for that side exist; its value is the length of
        /// the sizes array.
        /// </summary>
        public UInt16 AskCount { get { return (UInt16)((null != _askPrices && null != _askSizes) ? _askSizes.Length : 0); } }
        public UInt16 BidCount { get { return (UInt16)((null != _bidPrices && null != _bidSizes) ? _bidSizes.Length : 0); } }
        public float[] AskPrices { get { return _askPrices; } }
        public UInt32[] AskSizes { get { return _askSizes; } }
        public float[] BidPrices { get { return _bidPrices; } }
        public UInt32[] BidSizes { get { return _bidSizes; } }

        public override bool Deserialize(Stream stream)
        {
            bool retValue = base.Deserialize(stream);
            
            if (retValue)
            {
                byte tag = 0, bidCount=0, askCount=0;
                retValue = stream.Extract(out bidCount) && (Char.IsDigit((char)bidCount) || 'A' == bidCount) && stream.Extract(out askCount) && (Char.IsDigit((char)askCount) || 'A' == askCount);
                if (retValue)
                {
                    // Example: the bytes '3' and 'A' give bidCount 3 and askCount 10.
                    bidCount = (byte)(('A' != bidCount) ? (bidCount - '0') : 10);
                    askCount = (byte)(('A' != askCount) ? (askCount - '0') : 10);
                    // A comma must follow the counts unless both counts are zero. With zero levels
                    // the parse succeeds and all four arrays become null.
                    retValue = (bidCount + askCount == 0) ? true : stream.Extract(out tag) && ',' == tag;
                }
                if (retValue)
                {
                    _askPrices = (askCount > 0) ? new float[askCount] : null;
                    _askSizes = (askCount > 0) ? new UInt32[askCount] : null;
                    _bidPrices = (bidCount > 0) ? new float[bidCount] : null;
                    _bidSizes = (bidCount > 0) ? new UInt32[bidCount] : null;
                }
                for (ushort i = 0; retValue && i < bidCount + askCount; i++)
                {
                    float price = 0.0f;
                    UInt32 size = 0;
                    // Stepping back one byte after the price lets the letter that followed it be
                    // read as the tag. The tag must be uppercase, and the size follows it.
                    if (!(stream.ExtractFromString(out price, _basecode) && stream.MoveCurrent(-1) && stream.Extract(out tag) && Char.IsUpper((char)tag) && stream.ExtractFromString(out size))) { retValue = false; break; }
                    
                    byte index = 0;
                    // Letters below 'K' are ask slots counted down from 'J', so 'J' is slot 0 and
                    // 'A' is slot 9. Letters from 'K' upward are bid slots, so 'K' is slot 0 and
                    // 'T' is slot 9. An index of 10 or more fails the parse.
                    if (tag < 'K')
                    {
                        index = (byte)('J' - tag);
                        if (index < 10)
                        {
                            _askPrices[index] = price;
                            _askSizes[index] = size;
                        }
                        else retValue = false;
                    }
                    else
                    {
                        index = (byte)(tag - 'K');
                        if (index < 10)
                        {
                            _bidPrices[index] = price;
                            _bidSizes[index] = size;
                        }
                        else retValue = false;
                    }                    
                }
            }
            
            return retValue;
        }

        protected float[] _askPrices = null;
        protected UInt32[] _askSizes = null;
        protected float[] _bidPrices = null;
        protected UInt32[] _bidSizes = null;
    }
}
