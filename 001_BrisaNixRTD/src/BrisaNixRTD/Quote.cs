/*
 * Holds a snapshot of one velroria quote and serves its values by Field. The constructor always
 * copies the symbol, timestamp and top-of-book prices. It copies trade, range and volume values
 * from the "combined" and "previous" sessions only when those sessions are present, and flags
 * which ones were found. GetField then returns the boxed value for a requested Field, or null when
 * the Field needs a session that was absent or has no case. RTDServer builds one per NewQuote
 * event, and Quotes keeps it by Symbol, replacing any earlier one.
 */
using System;
using velroria;

namespace BrisaNix.RTD
{
    /// <summary>
    /// Client quote data class
    /// </summary>
    internal class Quote
    {
        #region Private fields

        /// <summary>
        /// Within this class these fields are assigned only in the constructor, so each instance
        /// stays a fixed snapshot and updates arrive as new instances.
        /// </summary>
        protected string _symbol;
        protected DateTime _timestamp;
        /// <summary>
        /// Set only when the matching session existed; without these flags a missing session would
        /// read back as genuine zeros.
        /// </summary>
        protected bool _combinedSession;
        protected bool _previousSession;
        protected float _bid;
        protected uint _bidSize;
        protected float _ask;
        protected uint _askSize;
        protected float _last;
        protected uint _lastSize;
        protected float _open;
        protected float _high;
        protected float _low;
        protected float _close;
        /// <summary>
        /// Holds the previous session's Last price, served for both Previous and PreviousLast.
        /// </summary>
        protected float _previous;
        protected uint _volume;
        protected uint _openInterest;
        protected uint _previousVolume;
        protected uint _previousOpenInterest;

        #endregion // Private fields

        /// <summary>
        /// Client quote data constructor
        /// </summary>
        /// <param name="quote"></param>
        public Quote(velroria.Quote quote)
        {
            // Set the symbol and timestamp, as the quote's timestamp might change
            _symbol = quote.Symbol;
            _timestamp = quote.Timestamp;

            // Get the top-level market data (doesn't change when reconnecting to the API server)
            _bid = quote.Bid;
            _bidSize = quote.BidSize;
            _ask = quote.Ask;
            _askSize = quote.AskSize;

            // Get quote details for the Combined session
            Session session = quote.Sessions["combined"];
            // A null session leaves its flag false and its fields at their zero defaults, which
            // GetField then hides.
            if (session != null)
            {
                _combinedSession = true;
                _last = session.Last;
                _lastSize = session.LastSize;
                _open = session.Open1;
                _high = session.High;
                _low = session.Low;
                _close = session.Close1;
                _volume = session.Volume;
                _openInterest = session.OpenInterest;
            }

            // Get quote details for the Previous session
            session = quote.Sessions["previous"];
            if (session != null)
            {
                _previousSession = true;
                _previous = session.Last;
                _previousVolume = session.Volume;
                _previousOpenInterest = session.OpenInterest;
            }
        }

        /// <summary>
        /// Returns quote symbol
        /// </summary>
        public string Symbol
        {
            get
            {
                return _symbol;
            }
        }

        /// <summary>
        /// Get quote field value
        /// </summary>
        /// <param name="field">Field</param>
        /// <returns>Quote field value</returns>
        public object GetField(Field field)
        {
            // Stays null for Field.Invalid or for a session field whose session was absent;
            // ConnectData turns null into an empty string, while RefreshData passes it through.
            object value = null;

            switch (field)
            {
                case Field.Symbol:
                    value = _symbol;
                    break;

                // Date and Timestamp both return the whole DateTime, not just a date part.
                case Field.Date:
                    value = _timestamp;
                    break;

                case Field.Timestamp:
                    value = _timestamp;
                    break;

                case Field.Bid:
                    // Prices box as float, and sizes, volumes and open interest as uint, so the
                    // host receives those numeric types.
                    value = _bid;
                    break;

                case Field.BidSize:
                    value = _bidSize;
                    break;

                case Field.Ask:
                    value = _ask;
                    break;

                case Field.AskSize:
                    value = _askSize;
                    break;

                case Field.Last:
                    // For example, a quote with no combined session answers Last with null rather
                    // than 0.
                    if (_combinedSession) value = _last;
                    break;

                case Field.LastSize:
                    if (_combinedSession) value = _lastSize;
                    break;

                case Field.Open:
                    if (_combinedSession) value = _open;
                    break;

                case Field.High:
                    if (_combinedSession) value = _high;
                    break;

                case Field.Low:
                    if (_combinedSession) value = _low;
                    break;

                case Field.Close:
                    if (_combinedSession) value = _close;
                    break;

                case Field.Previous:
                    if (_previousSession) value = _previous;
                    break;

                case Field.PreviousLast:
                    if (_previousSession) value = _previous;
                    break;

                case Field.Volume:
                    if (_combinedSession) value = _volume;
                    break;

                // OI and OpenInterest return the same value, as do PreviousOI and
                // PreviousOpenInterest.
                case Field.OI:
                    if (_combinedSession) value = _openInterest;
                    break;

                case Field.OpenInterest:
                    if (_combinedSession) value = _openInterest;
                    break;

                case Field.PreviousVolume:
                    if (_previousSession) value = _previousVolume;
                    break;

                case Field.PreviousOI:
                    if (_previousSession) value = _previousOpenInterest;
                    break;

                case Field.PreviousOpenInterest:
                    if (_previousSession) value = _previousOpenInterest;
                    break;
            }

            return value;
        }
    }
}
