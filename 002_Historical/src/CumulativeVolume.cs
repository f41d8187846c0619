/*
 * Keeps traded volume per price for one symbol, plus the last trade price, its size and the
 * running volume at that price. Update is the per-trade entry point. It first calls Rollover,
 * which compares the message's day of month with the stored date. On a change, Rollover zeroes the
 * last-trade fields, empties the price map and moves the date forward. SetValues replaces the map
 * wholesale from parallel price and volume arrays. The stored date is the only state Rollover
 * checks, so it decides when accumulated volume is discarded.
 */
using System;
using System.Collections.Generic;
using velroria.Parser;
using velroria.Net;

namespace velroria
{
    /// <summary>Agrregates cumulative volume for one specific symbol</summary>
    public class CumulativeVolume
    {
        #region Construction/Destruction

        /// <summary>Constructor</summary>
        public CumulativeVolume()
        {
        }

        #endregion
        #region Private Functions

        /// <summary>Check for rollover</summary>
        /// <param name="message">Message</param>
        internal void Rollover(Message message)
        {
            // handle rollover between trading days
            int day = ((message.Day != 0) ? message.Day : this._date.Day);
            // A message with Day 0 falls back to the stored day, so it can never trigger a
            // rollover. Any other differing day, earlier or later, resets the volumes.
            if (day != this._date.Day)
            {
                // set last quote to zero to restart values
                _last = 0.0f;
                _lastSize = 0;
                _lastVolume = 0;

                // clear volumes
                this._values.Clear();

                // check for same day, next month
                if (day > this._date.Day)
                {
                    // A later day is taken as the same month: year, month and time of day are kept
                    // and only the day is replaced. For example, the 15th followed by a message
                    // for day 16 gives the 16th. The DateTime constructor throws if that day does
                    // not exist in the month.
                    _date = new DateTime(_date.Year, _date.Month, day, _date.Hour, _date.Minute, _date.Second);
                }
                else
                {
                    // add one month
                    _date = _date.AddMonths(1);
                    // A smaller day means the month wrapped. For example, stored 31 January and
                    // message day 1: AddMonths gives 28 or 29 February, and the day is then
                    // replaced with 1, giving 1 February. AddMonths also carries December into
                    // January of the next year.
                    _date = new DateTime(_date.Year, _date.Month, day, _date.Hour, _date.Minute, _date.Second);
                }
            }
        }

        /// <summary>Update with new volume</summary>
        /// <param name="last">Last trade</param>
        /// <param name="size">Trade size</param>
        internal void Update(float last, uint size, Message message)
        {
            // check rolloever first
            Rollover(message);

            // update direct accessors
            this._lastVolume = (this._last != last) ? size : this._lastVolume + size;
            // LastVolume keeps accumulating while consecutive trades hit exactly the same float
            // price, and restarts at this trade's size when the price changes. For example, trades
            // 10.5×100, 10.5×200 and 10.6×50 give 100, 300 and 50.
            this._lastSize = size;
            this._last = last;

            // update map
            if (this._values.ContainsKey(last)) this._values[last] += size;
            else this._values.Add(last, size);
        }

        /// <summary>
        /// Rebuilds the price map from parallel arrays, copying pairs only up to the shorter
        /// array's length.
        /// </summary>
        internal void SetValues(float[] prices, uint[] volumes)
        {
            try
            {
                // The new dictionary is assigned before filling. If an exception occurs, such as a
                // duplicate price making Add throw or a null array, the field keeps only the pairs
                // added so far. A dictionary previously obtained through Values is never touched
                // by this method.
                this._values = new Dictionary<float, uint>();
                for (uint i = 0; i < prices.Length && i < volumes.Length; ++i)
                {
                    this._values.Add(prices[i], volumes[i]);
                }
            }
            catch (Exception e)
            {
                // Failures are only traced, never rethrown, so callers cannot tell whether the map
                // is complete.
                if (Connection.TraceErrors)
                    System.Diagnostics.Trace.TraceError("Error setting values in CumulativeVolume: {0}", e.Message);
            }
        }
        #endregion

        #region Public Functions

        /// <summary>Format value for item using the unit code</summary>
        public string FormatValue(float value, NumericFormat format)
        {
            // Formatting uses this instance's unit code, so Unitcode should be set before values
            // are formatted.
            return Quote.FormatValue(value, format, this._unitcode);
        }

        #endregion
        #region Public Properties

        /// <summary>Symbol</summary>
        public string Symbol
        {
            get { return this._symbol; }
            internal set { this._symbol = value; }
        }

        /// <summary>Source</summary>
        public byte[] Source
        {
            get { return this._source; }
            internal set { this._source = value; }
        }

        /// <summary>Unit code</summary>
        public char Unitcode
        {
            get { return this._unitcode; }
            internal set { this._unitcode = value; }
        }

        /// <summary>Last (or only) trade</summary>
        public float Last
        {
            get { return this._last; }
            internal set { this._last = value; }
        }

        /// <summary>Last trade size</summary>
        public uint LastSize
        {
            get { return this._lastSize; }
            internal set { this._lastSize = value; }
        }

        /// <summary>Volume traded at the last trade price</summary>
        public uint LastVolume
        {
            get { return this._lastVolume; }
            internal set { this._lastVolume = value; }
        }

        /// <summary>Increment / tick</summary>
        public ushort Increment
        {
            get { return this._increment; }
            internal set { this._increment = value; }
        }

        /// <summary>As of date for last volume</summary>
        public DateTime Date
        {
            get { return this._date; }
            internal set { this._date = value; }
        }

        /// <summary>Values</summary>
        public Dictionary<float, uint> Values
        {
            get { return this._values; }
            internal set { this._values = value; }
        }

        #endregion

        #region Protected Data Members

        protected string _symbol;
        protected char _unitcode;
        protected byte[] _source;
        protected float _last;
        protected uint _lastSize;
        protected uint _lastVolume;
        protected ushort _increment;
        protected DateTime _date;
        /// <summary>
        /// Keys are exact float prices. The dictionary is created at construction, so Update and
        /// Rollover can use it before any call to SetValues.
        /// </summary>
        protected Dictionary<float, uint> _values = new Dictionary<float, uint>();

        #endregion
    }
}
