/*
 * Holds a set of symbol subscriptions keyed by root, each with flags for quote, book, OHLC and
 * volume updates, parsed from comma-separated text. ParseSymbolList turns text into Entry objects
 * and merges duplicate roots. The Symbols setter, AddSymbols and RemoveSymbols then replace, merge
 * into or subtract from the stored dictionary; each rebuilds the wildcard index and raises
 * SymbolsChanged when something changed. ApplyNewList compares this list with another, writes a
 * change string in which dropped symbols appear with empty options, and accumulates it in Changes
 * until HasChanged is set false. The Contains methods answer lookups, and only ContainsSymbol uses
 * the wildcard index, for futures and future options.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace velroria
{
	//
    // Symbol List class
    //
	///	<summary>A list of symbols</summary>
    ////////////////////////////////////////////////////////////////////////////
    internal class SymbolListEx : ISymbolList
    {
        /// <summary>Create a symbol list.</summary>
        public SymbolListEx() { }
        /// <summary>A symbol list has changed</summary>
	    public event SymbolsChangedEvent SymbolsChanged;
        /// <summary>Deleate for a symbol list changed event</summary>
        public delegate void SymbolsChangedEvent(object sender, SymbolsChangedEventArgs e);
        /// <summary>Event arguments for symbol list changes</summary>
        public class SymbolsChangedEventArgs : EventArgs { }

        /// <summary>
        /// Is the symbol list empty?
        /// </summary>
        public bool IsEmpty
        {
            // Empty means neither the exact-symbol dictionary nor the wildcard index holds
            // anything. The mutators set both to null rather than leaving them empty, so the null
            // tests cover most cases.
            get { return (_symbols == null || _symbols.Count == 0) && (_wildcards == null || _wildcards.Count == 0); }
        }
        /// <summary>
        /// Has the symbol list changed?
        /// </summary>
        public bool HasChanged 
        {
            get { return _changed; }
            set
            {
                // Setting false also clears the accumulated change string, so the flag and Changes
                // are reset together; setting true leaves Changes as it is.
                _changed = value;
                if (value == false)
                    _changes = "";
            }
        }
        /// <summary>
        /// The changes made to the symbol list since the list was created or since the changes accumulator was last
        /// reset with HasChanged = false.
        /// </summary>
        public string Changes { get { return _changes; } }
        /// <summary>
        /// Get and set the stored symbol list.
        /// The format of the symbol list is a comma separate list of symbol entries as follows:
        /// <para><c>Symbol[=options][,Symbol[=options]]</c></para>
        /// <para>Symbol may contain a single wildcard character '*' or '^' to match any number of any characters.</para>
        /// <para>Option characters specify the type of updates to deliver as follows:<br/>
        /// 'b' Provide book refresh updates for this symbol.<br/>
        /// 'B' Provide streaming book event updates for this symbol.<br/>
        /// 's' Provide quote refresh updates for this symbol. Note if 's' is omitted, 'S' should be specified to get quotes.
        /// 'S' Provide quote streaming updates for this symbol.<br/>
        /// 'O' Provide OHLC updates for this symbol.<br/>
        /// 'c' Provide cumulative volume updates for this symbol.<br/>
        /// An example symbol list:<br/>
        /// <c>"AAPL=sbBc,GOOG=S,^IP*=sO"</c><br/>
        /// Includes the following Symbols: AAPL, GOOG, and all equity index options. For AAPL, deliver quote refresh
        /// updates, book refresh and book streaming updates, and cumulative volume updates. For GOOG, deliver quote streaming
        /// updates. For equity index options (e.g. IPUT, INAQ, etc.), deliver quote refresh updates and OHLC updates.  
        /// </para>
        /// </summary>
        public string Symbols
        {
            get
            {
                // Rebuilds the text on every read by joining each entry's ToString with commas, in
                // the dictionary's enumeration order; a null list yields "". ToString always
                // writes '=' and the option letters, so a legacy entry "@IBM" reads back as
                // "IBM=sSc".
                string list = "";
                if (_symbols != null)
                {
                    foreach (Entry e in _symbols.Values)
                    {
                        list += (list.Length > 0 ? "," + e.ToString() : e.ToString());
                    }
                }
                return list;
            }
            set
            {
                bool changed = false;
                // The text is parsed fresh. When it yields entries, the stored dictionary is
                // replaced only if the count differs or some entry is missing or unequal, so
                // assigning the same list again raises no SymbolsChanged.
                Dictionary<string, Entry> symbols = ParseSymbolList(value);
                if (symbols != null && symbols.Count > 0)
                {
                    if (_symbols == null || _symbols.Count != symbols.Count)
                    {
                        // The wildcard index is rebuilt from the new dictionary so it never refers
                        // to replaced entries.
                        _symbols = symbols;
                        _wildcards = Wildcards();
                        changed = true;
                    }
                    else
                    {
                        foreach (Entry e in symbols.Values)
                        {
                            if (_symbols.ContainsKey(e.Root) == false || e.Equals(_symbols[e.Root]) == false)
                            {
                                _symbols = symbols;
                                _wildcards = Wildcards();
                                changed = true;
                                break;
                            }
                        }
                    }
                }
                else if (_symbols != null)
                {
                    // A null, empty or wholly unparsable list clears an existing list; if the list
                    // was already null nothing changes and no event is raised.
                    _symbols = null;
                    _wildcards = null;
                    changed = true;
                }
                // Only the flag is raised here; unlike ApplyNewList, the setter adds nothing to
                // the Changes string.
                _changed |= changed;
                // The event is raised synchronously after the new dictionaries are in place, so
                // handlers see the updated list.
                if (changed == true && SymbolsChanged != null)
                {
                    SymbolsChangedEventArgs e = new SymbolsChangedEventArgs();
                    SymbolsChanged(this, e);
                }
            }
        }

        #region Statics
        /// <summary>
        /// Parse a symbol list into a symbol dictionary.
        /// </summary>
        public static Dictionary<string, Entry> ParseSymbolList(string symbols)
        {
            // Returns null for null or empty input. Otherwise it returns a dictionary keyed by
            // root, which is empty if every piece failed to parse.
            Dictionary<string, Entry> list = null;
            try
            {
                if (symbols != null && symbols.Length > 0)
                {
                    list = new Dictionary<string, Entry>();
                    // Splits on commas only. Each piece is trimmed and upper-cased inside Entry,
                    // so " aapl=S" and "AAPL=S" give the same key.
                    string[] entries = symbols.Split(new char[] { ',' });
                    foreach (string s in entries)
                    {
                        try
                        {
                            // A piece that Entry rejects is traced and skipped, and the rest of
                            // the list still parses. Examples are an empty piece from ",," and a
                            // symbol that still contains '!' or '@' after its prefix.
                            Entry e = new Entry(s);
                            if (list.ContainsKey(e.Root))
                            {
                                // Pieces with the same root, such as "ES^F" and "ES*1", merge into
                                // the first one. Option flags are ORed, and the second filter is
                                // appended after a comma unless the existing filter already
                                // contains it as a substring. A plain "ES" shares that key too, so
                                // the Symbol text and Wildcard flag come from whichever piece came
                                // first.
                                Entry merge = list[e.Root];
                                if (e.QuoteRefresh == true) merge.QuoteRefresh = true;
                                if (e.QuoteStreaming == true) merge.QuoteStreaming = true;
                                if (e.BookRefresh == true) merge.BookRefresh = true;
                                if (e.BookStreaming == true) merge.BookStreaming = true;
                                if (e.OHLC == true) merge.OHLC = true;
                                if (e.Volume == true) merge.Volume = true;
                                if (merge.Filter.Contains(e.Filter) == false)
                                {
                                    if (merge.Filter.Length > 0) merge.Filter += ",";
                                    merge.Filter += e.Filter;
                                }
                            }
                            else
                                list.Add(e.Root, e);
                        }
                        catch (Exception e1)
                        {
                            if (Connection.TraceErrors == true)
                                Trace.TraceError("Error adding symbol '{0}' to list: {1}", s, e1.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Connection.TraceErrors == true)
                    Trace.TraceError("Error parsing symbol list '{0}': {1}", symbols != null ? symbols : "NULL", e.Message);
            }
            return list;
        }
        #endregion
		
        #region Internals
        /// <summary>
        /// Build a dictionary, keyed by root, of the wildcard entries in this symbol list.
        /// </summary>
        protected Dictionary<string, Entry> Wildcards()
        {
            return Wildcards(_symbols);
        }
        // Build a dictionary, keyed by root, of the wildcard entries in the supplied symbols list.
        protected Dictionary<string, Entry> Wildcards(Dictionary<string, Entry> symbols)
        {
            // Returns null rather than an empty dictionary when no entry is a wildcard, so callers
            // test for null.
            Dictionary<string, Entry> wildcards = null;
            if (symbols != null)
            {
                foreach (Entry e in symbols.Values)
                {
                    // The index holds the same Entry objects as the main dictionary, so flag or
                    // filter changes made in place through AddSymbols show through both.
                    if (e.Wildcard == true)
                    {
                        if (wildcards == null) wildcards = new Dictionary<string, Entry>();
                        if (wildcards.ContainsKey(e.Root) == false)
                            wildcards.Add(e.Root, e);
                    }
                }
            }
            return wildcards;
        }
        #endregion

        #region Apply Symbol List Updates

        /// <summary>
        /// Update this symbol list using the provided symbol list. This method will merge the additions
        /// of the provided symbol list into this symbol list.
        /// </summary>
        /// <param name="symbols">A symbol list to merge into this one.</param>
        public void AddSymbols(string symbols)
        {
            // Add a symbol set to a symbol list
            // ------------------------------

            try
            {
                // Parses the additions as the setter does, so duplicate roots inside the argument
                // are merged before they meet the stored list.
                Dictionary<string, Entry> addList = ParseSymbolList(symbols);
                if (addList != null && addList.Count > 0)
                {
                    // Tracks whether anything was added or widened. Options are only switched on
                    // here, never off, so adding a subset of what is present changes nothing and
                    // raises no event.
                    bool fannedOut = false;
                    if (_symbols == null)
                    {
                        _symbols = new Dictionary<string, Entry>();
                        fannedOut = true;
                    }
                    foreach (Entry e in addList.Values)
                    {
                        if (_symbols.ContainsKey(e.Root) == false)
                        {
                            _symbols.Add(e.Root, e);
                            fannedOut = true;
                        }
                        else
                        {
                            Entry existing = _symbols[e.Root];
                            // Filters are merged with a substring test, so a piece already inside
                            // the existing filter counts as present. For example, an existing
                            // "^F,*1" absorbs a new "*1" unchanged.
                            if (existing.Filter.Contains(e.Filter) == false)
                            {
                                if (existing.Filter.Length > 0) existing.Filter += ",";
                                existing.Filter += e.Filter;
                                fannedOut = true;
                            }
                            if (existing.QuoteRefresh == false && e.QuoteRefresh == true)
                            {
                                existing.QuoteRefresh = true;
                                fannedOut = true;
                            }
                            if (existing.QuoteStreaming == false && e.QuoteStreaming == true)
                            {
                                existing.QuoteStreaming = true;
                                fannedOut = true;
                            }
                            if (existing.BookRefresh == false && e.BookRefresh == true)
                            {
                                existing.BookRefresh = true;
                                fannedOut = true;
                            }
                            if (existing.BookStreaming == false && e.BookStreaming == true)
                            {
                                existing.BookStreaming = true;
                                fannedOut = true;
                            }
                            if (existing.OHLC == false && e.OHLC == true)
                            {
                                existing.OHLC = true;
                                fannedOut = true;
                            }
                            if (existing.Volume == false && e.Volume == true)
                            {
                                existing.Volume = true;
                                fannedOut = true;
                            }
                        }
                    }
                    if (fannedOut == true)
                    {
                        if (_symbols.Count == 0)
                            _symbols = null;
                        // Rebuilds the wildcard index and sets the changed flag, but Changes is
                        // not appended to; only ApplyNewList feeds that string.
                        _wildcards = Wildcards();
                        _changed = true;
                        if (SymbolsChanged != null)
                            SymbolsChanged(this, new SymbolsChangedEventArgs());
                    }
                }
            }
            catch (Exception e)
            {
                if (Connection.TraceErrors == true)
                    Trace.TraceError("Error adding symbols '{0}' to list: {1}", symbols != null ? symbols : "NULL", e.Message);
            }
        }

        /// <summary>
        /// Update this symbol list using the provided symbol list. This method will subtract the symbol list
        /// included in the provided symbol list from this symbol list.
        /// </summary>
        /// <param name="symbols">A symbol list to delta this symbol list with.</param>
        public void RemoveSymbols(string symbols)
        {
            // Remove a symbol set from the symbol list
            // ------------------------------
            if (_symbols != null)
            {
                try
                {
                    // Removal is by root key only and ignores each piece's options and filter.
                    // Removing "ES=S" drops the whole ES entry with all its options and merged
                    // filters, and so does removing "ES^F", whose key is also "ES".
                    Dictionary<string, Entry> removeList = ParseSymbolList(symbols);
                    if (removeList != null)
                    {
                        bool deflated = false;
                        foreach (string s in removeList.Keys)
                        {
                            if (_symbols.ContainsKey(s))
                            {
                                _symbols.Remove(s);
                                deflated = true;
                            }
                        }
                        if (deflated == true)
                        {
                            // An emptied dictionary becomes null so IsEmpty and the getters treat
                            // it as no list.
                            if (_symbols.Count == 0)
                                _symbols = null;
                            _wildcards = Wildcards();
                            _changed = true;
                            if (SymbolsChanged != null)
                                SymbolsChanged(this, new SymbolsChangedEventArgs());
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Connection.TraceErrors == true)
                        Trace.TraceError("Error removing symbols '{0}' from list: {1}", symbols != null ? symbols : "NULL", e.Message);
                }
            }
        }

        /// <summary>
        /// Update the current symbol list to match the supplied symbol list.
        /// </summary>
        /// <param name="newList">The new symbol list.</param>
        /// <param name="discardChanges">If true, the changes accumulator is reset to blank. This flag is normally false,
        /// and should only be set to true if you're sure that you want ignore and past changes to this symbol list and
        /// start from scratch, for example if the service is reconnecting.</param>
        public string ApplyNewList(ISymbolList newList, bool discardChanges)
        {
            // Returns the change string for this call. When both lists serialise to the same text
            // nothing is compared or accumulated, and "" is returned.
            string changes = "";

            // Any symbols in the old that don't exist in the new need 'delete' records
            if (Symbols != newList.Symbols)
            {
                if (this._symbols != null)
                {
                    // Each stored entry whose root the new list lacks has its options cleared in
                    // place and is written as a delete record, e.g. "IBM=" with no letters. When
                    // the new list is a SymbolListEx, its ContainsSymbol also consults futures
                    // wildcards, so a future covered there is not deleted.
                    foreach (Entry oldEntry in this._symbols.Values)
                    {
                        if (newList.ContainsSymbol(oldEntry.Root) == false)
                        {
                            oldEntry.ClearOptions();
                            if (changes.Length > 0) changes += ",";
                            changes += oldEntry.ToString();
                        }
                    }
                }

                SymbolListEx newListEx = null;
                // A list of another ISymbolList type is copied by round-tripping its Symbols text
                // through a new SymbolListEx, so only what that text expresses survives.
                if (newList is SymbolListEx)
                    newListEx = (SymbolListEx)newList;
                else
                {
                    newListEx = new SymbolListEx();
                    newListEx.Symbols = newList.Symbols;
                }

                if (newListEx._symbols != null)
                {
                    foreach (Entry newEntry in newListEx._symbols.Values)
                    {
                        // Each new entry that is absent here or differs under Entry.Equals is
                        // written with its full options, not as a delta. For example, stored
                        // "IBM=S" and new "IBM=sS" give "IBM=sS".
                        if (this._symbols == null || this._symbols.ContainsKey(newEntry.Root) == false
                            || newEntry.Equals(this._symbols[newEntry.Root]) == false)
                        {
                            if (changes.Length > 0) changes += ",";
                            changes += newEntry.ToString();
                        }
                    }
                }
                // Adds a comma only when both the accumulator and this call's changes are
                // non-empty. With discardChanges the accumulator is emptied, yet this call's
                // changes are still returned and still set the changed flag.
                if (discardChanges == false) _changes += (_changes.Length > 0 && changes.Length > 0 ? "," : "") + changes;
                else _changes = "";
                _changed = _changed || changes.Length > 0;

                // Replace our current symbollist with the new one
                _symbols = newListEx._symbols;
                // The new list's dictionaries are taken by reference, so this list and a
                // SymbolListEx passed in end up sharing them, and later in-place edits through
                // either are seen by both. No SymbolsChanged event is raised here.
                _wildcards = newListEx._wildcards;
            }
            return changes;
        }
        #endregion

        #region Query Support
        public bool ContainsSymbol(string symbol)
        {
            // Trims and upper-cases the argument to match how entries are keyed; a null argument
            // throws from Trim.
            symbol = symbol.Trim().ToUpper();
            bool contains = _symbols != null ? _symbols.ContainsKey(symbol) : false;
		    // The wildcard fallback runs only when the exact key is missing and only for symbols
		    // the Symbol class types as a future or future option. Their root is looked up in the
		    // wildcard index and the entry's filter is tested with IncludesSymbolType; any
		    // exception while building the Symbol leaves the result false.
		    if ( !contains && _wildcards != null ) {
			    //see if previously handled wildcards or futures would catch this symbol
			    try {
                    Symbol s = new Symbol(symbol);
				    if ( Symbol.TypeConstants.Future == s.Type || Symbol.TypeConstants.FutureOption == s.Type ) {
					    if ( _wildcards.ContainsKey(s.Root) ) {
						    contains = _wildcards[s.Root].IncludesSymbolType(s.Type);
					    }
				    }
			    } catch {
			    }
		    }
            return contains;
        }
        public bool ContainsQuote(string symbol)
        {
            symbol = symbol.Trim().ToUpper();
            // Quote, book, volume and OHLC lookups use the exact key only and ignore wildcards, so
            // a symbol matched only through a wildcard reports false. Each tests its refresh and
            // streaming pair, or its single flag.
            bool contains = _symbols != null ? (_symbols.ContainsKey(symbol)
                && (_symbols[symbol].QuoteRefresh || _symbols[symbol].QuoteStreaming)) : false;
            return contains;
        }
        public bool ContainsBook(string symbol)
        {
            symbol = symbol.Trim().ToUpper();
            bool contains = _symbols != null ? (_symbols.ContainsKey(symbol)
                && (_symbols[symbol].BookRefresh || _symbols[symbol].BookStreaming)) : false;
            return contains;
        }
        public bool ContainsVolume(string symbol)
        {
            symbol = symbol.Trim().ToUpper();
            bool contains = _symbols != null
                ? _symbols.ContainsKey(symbol) && _symbols[symbol].Volume : false;
            return contains;
        }
        public bool ContainsOHLC(string symbol)
        {
            symbol = symbol.Trim().ToUpper();
            bool contains = _symbols != null
                ? _symbols.ContainsKey(symbol) && _symbols[symbol].OHLC : false;
            return contains;
        }
        #endregion

        #region Symbol Entry
        /// <summary>
        /// Class describing an entry in a symbol list.
        /// </summary>
        internal class Entry
        {
            /// <summary>
            /// Text with '=' uses the option-letter format; anything else is read as a legacy entry
            /// whose prefix sets the options. Null or empty text throws, and ParseSymbolList skips
            /// such a piece.
            /// </summary>
            internal Entry(string entry)
            {
                if (string.IsNullOrEmpty(entry))
                    throw new Exception("Invalid symbol");
                if (entry.Contains("=") == true)
                    Parse(entry);
                else
                    ParseLegacy(entry);
            }
            protected void Parse(string entry)
            {
                // Empty pieces are dropped from the split, so "IBM=" has no options and text after
                // a second '=' is ignored: "IBM=S=b" keeps only "S".
                string[] pairs = entry.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                string symbol = pairs[0].Trim().ToUpper();     // no spaces allowed
                string options = pairs.Length > 1 ? pairs[1] : ""; // can be blank
                ParseOptions(options);
                ParseSymbol(symbol);
            }
            protected void ParseOptions(string options)
            {
                // Option letters are case-sensitive, so 's' and 'S' set different flags, and
                // unknown letters are ignored.
                _quoteRefresh = options.Contains("s");
                _quoteStreaming = options.Contains("S");
                _bookRefresh = options.Contains("b");
                _bookStreaming = options.Contains("B");
                _volume = options.Contains("c");
                _ohlc = options.Contains("O");
            }
            protected void ParseSymbol(string symbol)
            {
                _symbol = symbol;
                // IsValid tests the _symbol field assigned just above and rejects any symbol still
                // containing '!' or '@'.
                if (IsValid(_symbol) == false)
                    throw new Exception("Invalid symbol");
                // Splits on both wildcard characters. "IBM" gives one part: a plain entry with
                // root "IBM". "ES^F" gives "ES" and "F": a wildcard with root "ES", filter "^F".
                // "*AB" gives "" and "AB" and stays plain, its root the whole "*AB". Three or more
                // parts, as in "^IP*", throw.
                string[] parts = _symbol.Split(new char[] { '^', '*' });
                if (1 == parts.Length || (2 == parts.Length && parts[0] == ""))
                {
                    _wildcard = false;
                    _root = _symbol;
                    _filter = "";
                }
                else if (2 == parts.Length)
                {
                    _wildcard = true;
                    _root = parts[0];
                    // The filter records the wildcard character, taking '*' whenever the symbol
                    // contains one, so "AB*" gives filter "*" and "AB^1" gives "^1".
                    _filter = (_symbol.Contains("*") ? "*" : "^") + parts[1];
                }
                else
                    throw new Exception("Invalid symbol");
            }
            protected void ParseLegacy(string entry)
            {
                _legacy = true;
                entry = entry.ToUpper().Trim();
                // After upper-casing and trimming, "@!" or "!@" turns on quotes, book and volume.
                // A lone "!" gives quotes and book, a lone "@" gives quotes and volume, and no
                // prefix gives quotes only. OHLC is never set on this path. A bare prefix such as
                // "@" or "@!" leaves '@' or '!' in the symbol, which IsValid rejects.
                if (entry.Length > 2 && (entry.StartsWith("@!") || entry.StartsWith("!@")))
                {
                    _volume = true;
                    _quoteRefresh = true; _quoteStreaming = true;
                    _bookRefresh = true; _bookStreaming = true;
                    _symbol = entry.Substring(2);
                }
                else if (entry.Length > 1 && entry[0] == '!')
                {
                    _volume = false;
                    _quoteRefresh = true; _quoteStreaming = true;
                    _bookRefresh = true; _bookStreaming = true;
                    _symbol = entry.Substring(1);
                }
                else if (entry.Length > 1 && entry[0] == '@')
                {
                    _volume = true;
                    _quoteRefresh = true; _quoteStreaming = true;
                    _bookRefresh = false; _bookStreaming = false;
                    _symbol = entry.Substring(1);
                }
                else
                {
                    _volume = false;
                    _quoteRefresh = true; _quoteStreaming = true;
                    _bookRefresh = false; _bookStreaming = false;
                    _symbol = entry;
                }
                ParseSymbol(_symbol);
            }
            /// <summary>
            /// Clear all options
            /// </summary>
            public void ClearOptions()
            {
                // ApplyNewList uses this to turn a stored entry into a delete record; the symbol,
                // root and filter are kept.
                _quoteRefresh = false;
                _quoteStreaming = false;
                _bookRefresh = false;
                _bookStreaming = false;
                _volume = false;
                _ohlc = false;
            }

            public string Symbol { get { return _symbol; } }
            public bool QuoteRefresh { get { return _quoteRefresh; } internal set { _quoteRefresh = value; } }
            public bool QuoteStreaming { get { return _quoteStreaming; } internal set { _quoteStreaming = value; } }
            public bool BookRefresh { get { return _bookRefresh; } internal set { _bookRefresh = value; } }
            public bool BookStreaming { get { return _bookStreaming; } internal set { _bookStreaming = value; } }
            public bool Volume { get { return _volume; } internal set { _volume = value; } }
            public bool OHLC { get { return _ohlc; } internal set { _ohlc = value; } }
            public bool Wildcard { get { return _wildcard; } }
            public string Root { get { return _root; } }
            public string Filter { get { return _filter; } internal set { _filter = value; } }

            /// <summary>
            /// Writes the symbol text, then "," plus root plus piece for each merged filter piece
            /// after the first, then '=' and the option letters in the fixed order s S b B O c. For
            /// root "ES", filter "^F,*1" and quote streaming only, this gives "ES^F,ES*1=S".
            /// </summary>
            public override string ToString()
            {
                string s = "";
                s += _symbol;
                string[] tokens = _filter.Split(new char[] { ',' });
                if (tokens.Length > 1)
                {
                    for (ushort i = 1; i < tokens.Length; i++)
                        s += "," + _root + tokens[i];
                }
                s += "=";
                if (_quoteRefresh) s += "s";
                if (_quoteStreaming) s += "S";
                if (_bookRefresh) s += "b";
                if (_bookStreaming) s += "B";
                if (_ohlc) s += "O";
                if (_volume) s += "c";
                return s;
            }

            private bool IsValid(string symbol)
            {
                bool valid = false;
                if (_symbol.IndexOfAny(new char[] { '!', '@' }) < 0) valid = true;
                return valid;
            }

            /// <summary>
            /// Compares the symbol text, all six option flags and the filter; root and wildcard
            /// follow from the symbol text, and the legacy flag is not compared. So "IBM" and
            /// "IBM=sS" are equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                bool equal = false;
                if (obj is Entry)
                {
                    Entry other = (Entry)obj;
                    equal = other._symbol == _symbol
                        && other._quoteRefresh == _quoteRefresh
                        && other._quoteStreaming == _quoteStreaming
                        && other._bookRefresh == _bookRefresh
                        && other._bookStreaming == _bookStreaming
                        && other._ohlc == _ohlc
                        && other._volume == _volume
                        && other._filter == _filter;
                }
                return equal;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            /// <summary>
            /// Only futures and future options can match. A future matches a filter piece that is
            /// exactly "^F" or is '*' followed by a digit, such as "*1"; a future option matches
            /// any piece starting with "^O". The first matching piece ends the search.
            /// </summary>
            public bool IncludesSymbolType(Symbol.TypeConstants type)
            {
                bool includes = false;
                if (velroria.Symbol.TypeConstants.Future == type || velroria.Symbol.TypeConstants.FutureOption == type)
                {
                    string[] tokens = _filter.Split(new char[] { ',' });
                    foreach (string s in tokens)
                    {
                        switch (type)
                        {
                            case velroria.Symbol.TypeConstants.Future:
                                includes = "^F" == s || (s.Length > 1 && '*' == s[0] && Char.IsDigit(s[1]));
                                break;
                            case velroria.Symbol.TypeConstants.FutureOption:
                                includes = s.StartsWith("^O");
                                break;
                        }
                        if (includes)
                            break;
                    }
                }
                return includes;
            }

            protected bool _quoteRefresh = false;
            protected bool _quoteStreaming = false;
            protected bool _bookRefresh = false;
            protected bool _bookStreaming = false;
            protected bool _ohlc = false;
            protected bool _volume = false;
            protected bool _wildcard = false;
	        protected bool _legacy;
            protected string _symbol = "";
            protected string _root = "";
            /// <summary>
            /// Comma-separated filter pieces, each beginning with '*' or '^'; empty for an entry
            /// parsed from a plain symbol unless a merge added pieces.
            /// </summary>
            protected string _filter = "";
        }
        #endregion

        #region Variables

        /// <summary>
        /// All entries keyed by root; set to null rather than left empty when the list is cleared.
        /// </summary>
        protected Dictionary<string, Entry> _symbols = null;
        /// <summary>
        /// The wildcard entries of _symbols, keyed by root and holding the same Entry objects. It
        /// is rebuilt whenever _symbols is replaced or edited and is null when there are none.
        /// </summary>
        protected Dictionary<string, Entry> _wildcards = null;
        /// <summary>
        /// Comma-separated change records collected only by ApplyNewList; cleared by HasChanged =
        /// false or by ApplyNewList with discardChanges.
        /// </summary>
        protected string _changes = "";
        /// <summary>
        /// Set by each mutator when it changes something and cleared only through HasChanged.
        /// </summary>
        protected bool _changed = false;

        #endregion
    }
}
