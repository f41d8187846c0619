using System;
using System.Collections.Generic;

namespace BrisaNix.RTD
{
    /// <summary>
    /// Symbols-of-interest class
    /// </summary>
    class Symbols
    {
        #region Private fields

        private DateTime _lastUpdate = DateTime.Now;
        /// <summary>
        /// Used as a set of subscribed symbols; ToString joins the keys in enumeration order.
        /// </summary>
        private Dictionary<string, string> _symbols = new Dictionary<string, string>();
        private bool _updated;

        #endregion // Private fields

        /// <summary>
        /// Returns true when symbols-of-interest have been updated
        /// (can only be checked once - returns false the next time unless
        /// symbols-of-interest are further updated)
        /// </summary>
        internal bool Updated
        {
            get
            {
                bool updated = false;

                lock (_symbols)
                {
                    try
                    {
                        // Reported only 500 ms after the last addition, so a burst of ConnectData
                        // calls is pushed as one list; the flag is reset when reported.
                        if (_updated && _lastUpdate.AddMilliseconds(500) < DateTime.Now)
                        {
                            updated = _updated;
                            _updated = false;
                        }
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }

                return updated;
            }
        }

        /// <summary>
        /// Symbols-of-interest to-string (comma-separated list)
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            string s = string.Empty;

            lock (_symbols)
            {
                try
                {
                    foreach (string symbol in _symbols.Keys)
                    {
                        s += string.Format("{0}{1}", (s.Length > 0) ? "," : "", symbol);
                    }
                }
                catch
                {
                    // Ignore errors
                }
            }

            return s;
        }

        /// <summary>
        /// Clear symbols-of-interest
        /// </summary>
        internal void Clear()
        {
            lock (_symbols)
            {
                // Only a non-empty clear counts as a change, and it does not restart the 500 ms
                // delay.
                if (_symbols.Count > 0)
                {
                    _symbols.Clear();
                    _updated = true;
                }
            }
        }

        /// <summary>
        /// Update symbols-of-interest based on new data request
        /// </summary>
        /// <param name="request">Data request</param>
        internal void Update(Request request)
        {
            if ((request != null) && (request.Field != Field.Invalid))
            {
                lock (_symbols)
                {
                    try
                    {
                        // Already-subscribed symbols change nothing, so repeated cells don't
                        // trigger another push.
                        if (!_symbols.ContainsKey(request.Symbol))
                        {
                            bool isNewSymbol = false;

                            if (request.Symbol.Contains("*"))
                            {
                                // Special handling for wildcard symbol
                                string root = "";
                                int maxIndex = 0;

                                if (GetWildcardParts(request.Symbol, ref root, ref maxIndex))
                                {
                                    // Subscribe to all wildcard symbols from 1 up to the specified index
                                    // (requested wildcard symbol format is "root*index")
                                    for (int index = 1; index < maxIndex; index++)
                                    {
                                        string wildcardSymbol = string.Format("{0}*{1}", root, index);

                                        if (!_symbols.ContainsKey(wildcardSymbol))
                                        {
                                            _symbols.Add(wildcardSymbol, wildcardSymbol);
                                        }
                                    }

                                    isNewSymbol = true;
                                }
                            }
                            else if(IsValidSymbol(request.Symbol))
                            {
                                // Add this symbol
                                isNewSymbol = true;
                            }

                            // Invalid wildcards leave isNewSymbol false and are not subscribed.
                            if (isNewSymbol)
                            {
                                _symbols.Add(request.Symbol, request.Symbol);
                                _lastUpdate = DateTime.Now;
                                _updated = true;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }
            }
        }

        /// <summary>
        /// Determines if specified symbol is valid
        /// </summary>
        /// <param name="symbol">Symbol to be tested</param>
        /// <returns>True is symbol is valid; otherwise false</returns>
        internal static bool IsValidSymbol(string symbol)
        {
            // Any symbol without '*' passes; wildcards must satisfy IsValidWildcard.
            return !symbol.Contains("*") || IsValidWildcard(symbol);
        }

        /// <summary>
        /// Determines if specified wildcard symbol is valid
        /// </summary>
        /// <param name="symbol">Symbol to be tested</param>
        /// <returns>True is symbol is valid; otherwise false</returns>
        internal static bool IsValidWildcard(string symbol)
        {
            bool isValid = false;

            if (symbol.Contains("*"))
            {
                string[] parts = symbol.Split(new char[] { '*' });
                int maxIndex = 0;

                // Requires exactly one '*', a 1 to 3 character root starting with a letter, and an
                // index from 1 to 99: "ES*2" passes, "ABCD*1" and "ES*0" do not.
                if ((parts.Length == 2) && !string.IsNullOrEmpty(parts[0]) && Char.IsLetter(parts[0][0]) && (parts[0].Length <= 3) && !string.IsNullOrEmpty(parts[1]) && int.TryParse(parts[1], out maxIndex) && (maxIndex > 0) && (maxIndex < 100))
                {
                    isValid = true;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Attempts to parse the components (root symbol name and max index) of a wildcard symbol 
        /// </summary>
        /// <param name="symbol">Symbol to be tested</param>
        /// <param name="root">Root symbol name (if valid)</param>
        /// <param name="maxIndex">Max index (if valid)</param>
        /// <returns>True is successful; otherwise false</returns>
        internal static bool GetWildcardParts(string symbol, ref string root, ref int maxIndex)
        {
            bool isSuccess = false;

            if (symbol.Contains("*"))
            {
                string[] parts = symbol.Split(new char[] { '*' });
                int index = 0;

                // Same rules as IsValidWildcard; on failure root and maxIndex keep the caller's
                // values.
                if ((parts.Length == 2) && !string.IsNullOrEmpty(parts[0]) && Char.IsLetter(parts[0][0]) && (parts[0].Length <= 3) && !string.IsNullOrEmpty(parts[1]) && int.TryParse(parts[1], out index) && (index > 0) && (index < 100))
                {
                    root = parts[0];
                    maxIndex = index;
                    isSuccess = true;
                }
            }

            return isSuccess;
        }
    }
}
