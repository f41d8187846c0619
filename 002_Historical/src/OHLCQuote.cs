using System;

namespace velroria
{
    /// <summary>
    /// Quote structure for an OHLC bar over an interval
    /// </summary>
    public class OHLCQuote
    {
        /// <summary>
        /// Fields are protected and setters internal, so only this assembly or subclasses fill a
        /// bar in.
        /// </summary>
        protected string _symbol;
        /// <summary>
        /// In seconds, so a 5-minute bar has an Interval of 300.
        /// </summary>
        protected uint _interval;
        protected float _open;
        protected float _high;
        protected float _low;
        protected float _close;
        protected uint _volume;
        protected uint _openInterest;
        /// <summary>
        /// Marks the end of the bar, while _day refers to the bar's opening value, so the two can
        /// fall on different days.
        /// </summary>
        protected DateTime _timestamp;
        protected ushort _day;
        protected char _unitcode;
        /// <summary>
        /// Symbol in the RO
        /// </summary>
        public string Symbol { get { return _symbol; } internal set { _symbol = value; } }
        /// <summary>
        /// Time interval of OHLC bar in seconds
        /// </summary>
        public uint Interval { get { return _interval; } internal set { _interval = value; } }
        /// <summary>
        /// Opening price for bar interval
        /// </summary>
        public float Open { get { return _open; } internal set { _open = value; } }
        /// <summary>
        /// High price for bar interval
        /// </summary>
        public float High { get { return _high; } internal set { _high = value; } }
        /// <summary>
        /// Low price for bar interval
        /// </summary>
        public float Low { get { return _low; } internal set { _low = value; } }
        /// <summary>
        /// Closing price at the end of bar interval
        /// </summary>
        public float Close { get { return _close; } internal set { _close = value; } }
        /// <summary>
        /// Volume over bar interval
        /// </summary>
        public uint Volume { get { return _volume; } internal set { _volume = value; } }
        /// <summary>
        /// Settlement open interest
        /// </summary>
        public uint OpenInterest { get { return _openInterest; } internal set { _openInterest = value; } }
        /// <summary>
        /// Timestamp of the end of the bar interval
        /// </summary>
        public DateTime Timestamp { get { return _timestamp; } internal set { _timestamp = value; } }
        /// <summary>
        /// Day of the opening value of this bar interval
        /// </summary>
        public ushort Day { get { return _day; } internal set { _day = value; } }
        /// <summary>
        /// Unitcode
        /// </summary>
        public char Unitcode { get { return _unitcode; } internal set { _unitcode = value; } }
        /// <summary>
        /// Helper method to format a field value
        /// </summary>
        /// <param name="value">Field value</param>
        /// <param name="format">Field numeric format</param>
        /// <returns>Formatted value of field as string</returns>
        public string FormatValue(float value, NumericFormat format)
        {
            // Passes this bar's unit code, so the same price can format differently for bars of
            // different symbols.
            return Quote.FormatValue(value, format, _unitcode);
        }
    }
}
