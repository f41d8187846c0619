using System;
using System.Collections.Generic;

namespace BrisaNix.RTD
{
    /// <summary>
    /// Client quotes collection class
    /// </summary>
    public class Quotes
    {
        #region Private fields

        /// <summary>
        /// One latest snapshot per symbol; this dictionary is also the lock that guards _updated.
        /// </summary>
        private Dictionary<string, Quote> _quotes = new Dictionary<string, Quote>();
        protected bool _updated = false;

        #endregion // Private fields

        /// <summary>
        /// Returns true when quote data has been updated
        /// (can only be checked once - returns false the next time unless
        /// quote data is further updated)
        /// </summary>
        public bool Updated
        {
            get
            {
                bool updated = false;

                // Read and reset under one lock so an update landing between them is not lost.
                lock (_quotes)
                {
                    updated = _updated;
                    _updated = false;
                }

                return updated;
            }
        }

        /// <summary>
        /// Clear the quotes collection
        /// </summary>
        public void Clear()
        {
            lock (_quotes)
            {
                try
                {
                    _quotes.Clear();
                    // Counted as an update so the next timer tick asks Excel to refresh the
                    // now-empty values.
                    _updated = true;
                }
                catch
                {
                    // Ignore errors
                }
            }
        }

        /// <summary>
        /// Retrieve quote from collection
        /// </summary>
        /// <param name="request">Quote request</param>
        /// <returns>Quote (or null)</returns>
        internal Quote GetQuote(Request request)
        {
            Quote quote = null;

            if ((request != null) && (request.Field != Field.Invalid))
            {
                lock (_quotes)
                {
                    try
                    {
                        // Plain symbols (no '*') are looked up directly; everything else goes
                        // through wildcard parsing.
                        if (!request.Symbol.Contains("*") && Symbols.IsValidSymbol(request.Symbol))
                        {
                            // Retrieve quote directly (if it exists)
                            if (_quotes.ContainsKey(request.Symbol))
                            {
                                quote = _quotes[request.Symbol];
                            }
                        }
                        else
                        {
                            // Retrieve wildcard quote ("RootSymbol*Index") via
                            // calculation using subscribed quotes - assumes:
                            //    (1) quote symbol has format root symbol + month code + last digit of year
                            //    (2) sorting by year, month code and root lists the quotes in ascending order of expiry
                            string root = "";
                            int index = 0;
                            // Accepts only root*N with a 1 to 3 character root starting with a
                            // letter and N from 1 to 99; otherwise quote stays null.
                            if (Symbols.GetWildcardParts(request.Symbol, ref root, ref index))
                            {
                                SortedDictionary<string, string> sequencedQuotes = new SortedDictionary<string, string>();

                                // Get sequenced quotes
                                foreach (string symbol in _quotes.Keys)
                                {
                                    // Check for standard symbol (root + month + year)
                                    if ((symbol.Length >= 3) && (symbol.Length == root.Length + 2) && Char.IsLetter(symbol[symbol.Length - 2]) && Char.IsDigit(symbol[symbol.Length - 1]) && (root == symbol.Substring(0, symbol.Length - 2)))
                                    {
                                        char monthCode = symbol[symbol.Length - 2];

                                        int yearCode = symbol[symbol.Length - 1] - '0';

                                        // The year digit maps into the current decade, or into the
                                        // next one if it is below the current year's last digit.
                                        // In a year ending in 5, digit 7 stays in this decade and
                                        // digit 3 moves to the next.
                                        int year = (yearCode < DateTime.Today.Year % 10) ? DateTime.Today.Year - DateTime.Today.Year % 10 + yearCode + 10 : DateTime.Today.Year - DateTime.Today.Year % 10 + yearCode;

                                        // Four-digit year first, then the month letter, so the
                                        // sorted keys run by year and then month; the root is the
                                        // same for every match.
                                        string sequencedQuote = string.Format("{0}{1}{2}", year, monthCode, root);

                                        // Add sequenced quote
                                        sequencedQuotes.Add(sequencedQuote, symbol);
                                    }
                                }

                                // Retrieve requested sequenced quote (if it exists)
                                if (index <= sequencedQuotes.Count)
                                {
                                    // Index is 1-based, with 1 being the nearest expiry; an index
                                    // above the count leaves quote null.
                                    int i = 0;

                                    foreach (string symbol in sequencedQuotes.Keys)
                                    {
                                        i++;
                                        if (i == index)
                                        {
                                            quote = _quotes[sequencedQuotes[symbol]];
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }
            }

            return quote;
        }

        /// <summary>
        /// Update quote in collection
        /// </summary>
        /// <param name="quote"></param>
        internal void UpdateQuote(Quote quote)
        {
            if (quote != null)
            {
                lock (_quotes)
                {
                    try
                    {
                        if (_quotes.ContainsKey(quote.Symbol))
                        {
                            _quotes[quote.Symbol] = quote;
                        }
                        else
                        {
                            _quotes.Add(quote.Symbol, quote);
                        }

                        // Set on every stored quote, even an unchanged one, so the timer notifies
                        // Excel.
                        _updated = true;
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }
            }
        }
    }
}
