using System;

namespace BrisaNix.RTD
{
    /// <summary>
    /// Client request class
    /// </summary>
    internal class Request
    {
        #region Private fields

        protected string _symbol;
        protected Field _field;

        #endregion // Private fields

        /// <summary>
        /// Client request constructor (field enum type)
        /// </summary>
        /// <param name="symbol">Quote symbol</param>
        /// <param name="field">Quote field</param>
        public Request(string symbol, Field field)
        {
            // Uppercased so cell input like "es" and "ES" maps to the same quote and subscription
            // key; a null symbol throws.
            _symbol = symbol.ToUpper();
            _field = field;
        }

        /// <summary>
        /// Client request constructor (field string type)
        /// </summary>
        /// <param name="symbol">Quote symbol</param>
        /// <param name="fieldString">Quote field</param>
        public Request(string symbol, string fieldString)
        {
            _symbol = symbol.ToUpper();
            try
            {
                // Case-insensitive; numeric text also parses, e.g. "3" gives Bid. Empty or unknown
                // names become Invalid, which lookups and subscriptions skip.
                _field = (Field)Enum.Parse(typeof(Field), fieldString, true);
            }
            catch
            {
                _field = Field.Invalid;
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
        /// Returns requested field
        /// </summary>
        public Field Field
        {
            get
            {
                return _field;
            }
        }
    }
}
