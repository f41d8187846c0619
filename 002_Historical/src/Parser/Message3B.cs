using System;

namespace velroria.Parser
{
    public class Message3B : Message
    {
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
                byte delay = 0, count=0, count2=0;
                retValue = stream.Extract(out count) && (Char.IsDigit((char)count) || 'A' == count) && stream.Extract(out count2) && (Char.IsDigit((char)count2) || 'A' == count2);
                if (retValue)
                {
                    count = (byte)((0x41 != count) ? (count - '0') : 10);
                    count2 = (byte)((0x41 != count2) ? (count2 - '0') : 10);
                    retValue = (count + count2 == 0) ? true : stream.Extract(out delay) && ',' == delay;
                }
                if (retValue)
                {
                    _askPrices = (count2 > 0) ? new float[count2] : null;
                    _askSizes = (count2 > 0) ? new UInt32[count2] : null;
                    _bidPrices = (count > 0) ? new float[count] : null;
                    _bidSizes = (count > 0) ? new UInt32[count] : null;
                }
                for (ushort i = 0; retValue && i < count + count2; i++)
                {
                    float price = 0.0f;
                    UInt32 size = 0;
                    if (!(stream.ExtractFromString(out price, _basecode) && stream.MoveCurrent(-1) && stream.Extract(out delay) && Char.IsUpper((char)delay) && stream.ExtractFromString(out size))) { retValue = false; break; }
                    
                    byte index = 0;
                    if (delay < 'K')
                    {
                        index = (byte)('J' - delay);
                        if (index < 10)
                        {
                            _askPrices[index] = price;
                            _askSizes[index] = size;
                        }
                        else retValue = false;
                    }
                    else
                    {
                        index = (byte)(delay - 'K');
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
