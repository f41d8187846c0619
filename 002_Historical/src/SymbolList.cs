using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace velroria
{
    /// <summary>
    /// Helper components of velroria to manage and track symbol lists
    /// </summary>
    internal class SymbolList : ISymbolList
    {
        /// <summary>
        /// Contains the entries for the symbol list
        /// </summary>
        protected Dictionary<string, Entry> _symbols;
        /// <summary>
        /// Contains the wildcard entries of the symbol list
        /// </summary>
        protected Dictionary<string, Entry> _wildcards;

        /// <summary>
        /// Indicates if the symbol list has changed.
        /// Reset to false when the list is read. (Connection, or Client)
        /// </summary>
        protected bool _changed = false;
        /// <summary>
        /// Delegate used for the SymbolsChanged event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">EventArgs</param>
        public delegate void SymbolsChangedEvent(object sender, SymbolsChangedEventArgs e);
        /// <summary>
        /// SymbolsChanged event handler
        /// </summary>
        public class SymbolsChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Carries no data, so handlers have to read Symbols or Changes from the sender.
            /// </summary>
            public SymbolsChangedEventArgs() { }
        }

        /// <summary>
        /// Event that matches SymbolsChangedEvent delegate
        /// </summary>
        public event SymbolsChangedEvent SymbolsChanged;

        /// <summary>
        /// Is the symbol list empty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // The maps are set to null rather than left empty once they hold nothing, so null
                // and empty both count as empty here.
                return ((_symbols == null || _symbols.Count == 0) && (_wildcards == null || _wildcards.Count == 0));
            }
        }
        /// <summary>
        /// Has the symbol list changed
        /// </summary>
        public bool HasChanged
        {
            get { return _changed; }
            set
            {
                // Clearing the flag also clears Changes, so Changes has to be read before
                // HasChanged is reset.
                _changed = value;
                if (!value)
                {
                    _changes = "";
                }
            }
        }
        /// <summary>
        /// Changes that have been made
        /// </summary>
        public string Changes
        {
            get { return _changes; }
        }

        /// <summary>
        /// The complete string of symbols
        /// </summary>
        public string Symbols
        {
            get
            {
                string result = "";
                if (_symbols != null)
                {
                    foreach (Entry entry in _symbols.Values)
                    {
                        // Each entry's text may itself expand to several comma-separated items.
                        // The order follows the dictionary.
                        result += (result.Length > 0) ? "," + entry.ToString() : entry.ToString();
                    }
                }
                return result;
            }
            set
            {
                bool changed = false;
                // ParseSymbolList returns null for null or empty text, and that case takes the
                // clearing branch below.
                Dictionary<string, Entry> dictionary = ParseSymbolList(value);
                if (dictionary != null && dictionary.Count > 0)
                {
                    // A different entry count always means replacement. With equal counts, the
                    // list is kept only if every new entry exists under the same root and is equal
                    // by Equals.
                    if (_symbols == null || _symbols.Count != dictionary.Count)
                    {
                        _symbols = dictionary;
                        _wildcards = Wildcards();
                        changed = true;
                    }
                    else
                    {
                        foreach (Entry entry in dictionary.Values)
                        {
                            if (!_symbols.ContainsKey(entry.Root) || !entry.Equals(_symbols[entry.Root]))
                            {
                                _symbols = dictionary;
                                _wildcards = Wildcards();
                                changed = true;
                                break;
                            }
                        }
                    }
                }
                else if (_symbols != null)
                {
                    // An empty or unparsable value clears both maps. When they are already null,
                    // nothing changes and no event fires.
                    _symbols = null;
                    _wildcards = null;
                    changed = true;
                }
                // The flag is OR-ed so that setting an identical list never clears a pending
                // change; only HasChanged = false does that.
                _changed |= changed;
                // The event fires only on a real change and after the maps and flag are updated,
                // so handlers see the new state.
                if (changed && SymbolsChanged != null)
                {
                    SymbolsChangedEventArgs e = new SymbolsChangedEventArgs();
                    SymbolsChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Static method to parse a string value into a Dictionary of SymbolListEntry
        /// </summary>
        /// <param name="symbols">symbol list represented as a comma separated string</param>
        /// <returns>Dictionary of SymbolListEntry</returns>
        public static Dictionary<string, Entry> ParseSymbolList(string symbols)
        {
            // Stays null for null or empty input, so callers must check for null as well as for an
            // empty result.
            Dictionary<string, Entry> result = null;
            try
            {
                if (symbols != null && symbols.Length > 0)
                {
                    result = new Dictionary<string, Entry>();
                    string[] values = symbols.Split(new char[] { ',' });
                    foreach (string value in values)
                    {
                        try
                        {
                            // Entry trims and upper-cases each item. An invalid item throws here
                            // and is skipped, traced only when Connection.TraceErrors is set, and
                            // the rest of the list is still parsed.
                            Entry entry = new Entry(value);
                            // Items sharing a root merge into the first one: Books and Volume are
                            // OR-ed, and the filter is appended after a comma unless the current
                            // filter already contains it as a substring. For example, "ES*1,!ES^O"
                            // gives one entry ES with Books set and filter "*1,^O".
                            if (result.ContainsKey(entry.Root))
                            {
                                Entry current = result[entry.Root];
                                if (entry.Books)
                                {
                                    current.Books = true;
                                }
                                if (entry.Volume)
                                {
                                    current.Volume = true;
                                }
                                if (!current.Filter.Contains(entry.Filter))
                                {
                                    if (current.Filter.Length > 0)
                                    {
                                        current.Filter += ",";
                                    }
                                    current.Filter += entry.Filter;
                                }
                            }
                            else
                            {
                                result.Add(entry.Root, entry);
                            }
                        }
                        catch (Exception e)
                        {
                            if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error adding symbol '{0}' to list: {1}", value, e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error parsing symbol list '{0}': {1}", symbols != null ? symbols : "NULL", e.Message);
            }
            return result;
        }
        /// <summary>
        /// Helper method to build a Dictionary of entries and associated filters based on wildcards
        /// </summary>
        /// <returns></returns>
        protected Dictionary<string, Entry> Wildcards()
        {
            return Wildcards(_symbols);
        }
        /// <summary>
        /// Helper method to build a Dictionary of entries and associated filters based on wildcards
        /// </summary>
        /// <param name="symbols">symbol list to parse for wildcards</param>
        /// <returns></returns>
        protected Dictionary<string, Entry> Wildcards(Dictionary<string, Entry> symbols)
        {
            // Returns null rather than an empty map when no entry is a wildcard. The entries are
            // the same instances as in the symbol map, so later edits to a filter or flag show up
            // in both.
            Dictionary<string, Entry> result = null;
            if (symbols != null)
            {
                foreach (Entry entry in symbols.Values)
                {
                    if (entry.Wildcard)
                    {
                        if (result == null)
                        {
                            result = new Dictionary<string, Entry>();
                        }
                        if (!result.ContainsKey(entry.Root))
                        {
                            result.Add(entry.Root, entry);
                        }
                    }
                }
            }
            return result;
        }

        protected string _changes = "";
        /// <summary>
        /// Apply a new list to the existing list, and return changes in additions only
        /// </summary>
        /// <param name="newList">new list to apply/copy</param>
        /// <param name="discardChanges">should changes be discarded</param>
        /// <returns>string of changes (additions only)</returns>
        public string ApplyNewList(ISymbolList newList, bool discardChanges)
        {
            string result = "";
            // Compares the joined text, so the same entries in a different order count as
            // different and are applied again. The Symbols setter then decides whether anything
            // really changed.
            if (Symbols != newList.Symbols)
            {
                string changes = newList.Symbols;
                Symbols = changes;
                if (!discardChanges)
                {
                    // Changes and the return value hold the whole new list text. With
                    // discardChanges, Changes keeps its old text, but HasChanged is still set by
                    // the setter when the content differs.
                    _changes = changes;
                }
                result = changes;
            }
            return result;
        }

        /// <summary>
        /// Adds a set of symbols to the symbol list
        /// </summary>
        /// <param name="symbols">The string of symbols to add (comma seperated)</param>
        public void AddSymbols(string symbols)
        {
            try
            {
                // Merges into the existing list instead of replacing it. Flags can only be turned
                // on here, never off, and nothing is removed.
                Dictionary<string, Entry> entries = ParseSymbolList(symbols);
                if (entries != null && entries.Count > 0)
                {
                    bool changed = false;
                    if (_symbols == null)
                    {
                        _symbols = new Dictionary<string, Entry>();
                        changed = true;
                    }
                    foreach (Entry entry in entries.Values)
                    {
                        if (!_symbols.ContainsKey(entry.Root))
                        {
                            _symbols.Add(entry.Root, entry);
                            changed = true;
                        }
                        else
                        {
                            Entry current = _symbols[entry.Root];
                            if (!current.Filter.Contains(entry.Filter))
                            {
                                if (current.Filter.Length > 0)
                                {
                                    current.Filter += ",";
                                }
                                current.Filter += entry.Filter;
                                changed = true;
                            }
                            if (!current.Books && entry.Books)
                            {
                                current.Books = true;
                                changed = true;
                            }
                            if (!current.Volume && entry.Volume)
                            {
                                current.Volume = true;
                                changed = true;
                            }
                        }
                    }
                    if (changed)
                    {
                        if (_symbols.Count == 0)
                        {
                            _symbols = null;
                        }
                        // Rebuilt after any change because newly added roots may be wildcard
                        // entries.
                        _wildcards = Wildcards();
                        _changed = true;
                        if (SymbolsChanged != null)
                        {
                            SymbolsChanged(this, new SymbolsChangedEventArgs());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only traced and never rethrown, so callers get no signal that the add
                // failed.
                if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error adding symbols '{0}' to list: {1}", symbols != null ? symbols : "NULL", e.Message);
            }
        }
        /// <summary>
        /// Removes a set of symbols from the symbol list
        /// </summary>
        /// <param name="symbols">The string of symbols to remove (comma seperated)</param>
        public void RemoveSymbols(string symbols)
        {
            try
            {
                // With an empty list there is nothing to remove, so the input is not even parsed.
                if (_symbols != null)
                {
                    Dictionary<string, Entry> entries = ParseSymbolList(symbols);
                    if (entries != null)
                    {
                        bool changed = false;
                        // Removal goes by root, so "ES*1" or "!ES" removes the whole ES entry
                        // along with all its filters and flags.
                        foreach (string entry in entries.Keys)
                        {
                            if (_symbols.ContainsKey(entry))
                            {
                                _symbols.Remove(entry);
                                changed = true;
                            }
                        }
                        if (changed)
                        {
                            // An emptied map becomes null, which matches the null checks used
                            // everywhere else.
                            if (_symbols.Count == 0)
                            {
                                _symbols = null;
                            }
                            // Rebuilt so that a removed wildcard root stops matching in
                            // ContainsSymbol.
                            _wildcards = Wildcards();
                            _changed = true;
                            if (SymbolsChanged != null)
                            {
                                SymbolsChanged(this, new SymbolsChangedEventArgs());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error removing symbols '{0}' from list: {1}", symbols != null ? symbols : "NULL", e.Message);
            }
        }

        /// <summary>
        /// Indicates if a symbol is in the list
        /// </summary>
        /// <param name="symbol">symbol to validate</param>
        /// <returns>Boolean indicating if the symbol is contained</returns>
        public bool ContainsSymbol(string symbol)
        {
            // Null input throws here, outside the try. Keys are trimmed and upper-cased, so the
            // input is normalised the same way Entry does it.
            symbol = symbol.Trim().ToUpper();
            // Exact key match. Wildcard entries are keyed by their root, so a bare root such as
            // "ES" also matches an "ES*1" entry.
            bool result = (_symbols != null && _symbols.ContainsKey(symbol));
            if (!result && _wildcards != null)
            {
                try
                {
                    // Only futures and future options can match a wildcard. A symbol that fails to
                    // parse is treated as not contained.
                    Symbol fs = new Symbol(symbol);
                    if (Symbol.TypeConstants.Future == fs.Type || Symbol.TypeConstants.FutureOption == fs.Type)
                    {
                        if (_wildcards.ContainsKey(fs.Root))
                        {
                            result = _wildcards[fs.Root].IncludesSymbolType(fs.Type);
                        }
                    }
                }
                catch
                {
                }
            }
            return result;
        }
        /// <summary>
        /// Indicates if a symbol is included and wants books (i.e., Message 2A level II)
        /// </summary>
        /// <param name="symbol">symbol to validate</param>
        /// <returns>Boolean indicating if the symbol is contained</returns>
        public bool ContainsBook(string symbol)
        {
            symbol = symbol.Trim().ToUpper();
            // Exact key only, with no wildcard matching, so a contract covered only by a wildcard
            // entry reports false.
            bool result = (_symbols != null && _symbols.ContainsKey(symbol) && _symbols[symbol].Books);
            return result;
        }
        /// <summary>
        /// Indicates if a symbol is included and wants volume (i.e., Message 37 cumulative volume field)
        /// </summary>
        /// <param name="symbol">symbol to validate</param>
        /// <returns>Boolean indicating if the symbol is contained</returns>
        public bool ContainsVolume(string symbol)
        {
            symbol = symbol.Trim().ToUpper();
            // Follows the same exact-key rule as ContainsBook.
            bool result = (_symbols != null && _symbols.ContainsKey(symbol) && _symbols[symbol].Volume);
            return result;
        }

        /// <summary>
        /// Internal class to packe and track a symbol entry and its properties
        /// </summary>
        internal class Entry
        {
            protected bool _books = false;
            protected bool _volume = false;
            protected bool _wildcard = false;
            protected string _symbol = "";
            protected string _root = "";
            protected string _filter = "";

            internal Entry(string entry)
            {
                // "@!" or "!@" sets both Volume and Books, "!" sets Books, and "@" sets Volume. A
                // prefix on its own leaves a symbol of "!" or "@", which IsValid rejects.
                entry = entry.ToUpper().Trim();
                if (entry.Length > 2 && (entry.Substring(0, 2) == "@!" || entry.Substring(0, 2) == "!@"))
                {
                    _volume = true;
                    _books = true;
                    _symbol = entry.Substring(2);
                }
                else if (entry.Length > 1 && entry[0] == '!')
                {
                    _volume = false;
                    _books = true;
                    _symbol = entry.Substring(1);
                }
                else if (entry.Length > 1 && entry[0] == '@')
                {
                    _volume = true;
                    _books = false;
                    _symbol = entry.Substring(1);
                }
                else
                {
                    _volume = false;
                    _books = false;
                    _symbol = entry;
                }
                // Any '!' or '@' left after the prefix makes the item invalid, as with "!!ES".
                if (!IsValid(_symbol))
                {
                    throw new Exception("Invalid symbol");
                }
                string[] values = _symbol.Split(new char[] { '^', '*' });
                // One part, or a leading marker as in "^XYZ", gives a plain entry whose root is
                // the whole symbol. Two parts give a wildcard: "ES*1" has root "ES" and filter
                // "*1", and "ZC^F" has filter "^F". More than one marker throws.
                if (1 == values.Length || (2 == values.Length && values[0] == ""))
                {
                    _wildcard = false;
                    _root = _symbol;
                    _filter = "";
                }
                else if (2 == values.Length)
                {
                    _wildcard = true;
                    _root = values[0];
                    _filter = ((_symbol.Contains("*")) ? "*" : "^") + values[1];
                }
                else
                {
                    throw new Exception("Invalid symbol");
                }
            }
            /// <summary>
            /// Symbol for the entry
            /// </summary>
            public string Symbol { get { return _symbol; } }
            /// <summary>
            /// Should Books (i.e., Message 2A messages) be sent for this symbol
            /// </summary>
            public bool Books
            {
                get { return _books; }
                internal set { _books = value; }
            }
            /// <summary>
            /// Should cumulative volume be sent for this symbol
            /// </summary>
            public bool Volume
            {
                get { return _volume; }
                internal set { _volume = value; }
            }

            /// <summary>
            /// Is this symbol a wildcard entry (contains ^ or *)
            /// </summary>
            public bool Wildcard { get { return _wildcard; } }
            /// <summary>
            /// Root of a wildcard symbol
            /// </summary>
            public string Root { get { return _root; } }
            /// <summary>
            /// Filter of a wildcard symbol
            /// </summary>
            public string Filter
            {
                get { return _filter; }
                internal set { _filter = value; }
            }

            public override string ToString()
            {
                string result = "";
                // The prefix order "@!" is one the constructor accepts, so the text parses back to
                // the same flags.
                if (_volume)
                {
                    result += "@";
                }
                if (_books)
                {
                    result += "!";
                }
                // The first filter is already part of _symbol, so each further filter is emitted
                // as root plus filter. For example, symbol "ES*1" with filter "*1,^O" gives
                // "ES*1,ES^O". Prefixes appear only on the first item, which is enough because
                // parsing OR-s the flags across items with the same root.
                string[] filters = _filter.Split(new char[] { ',' });
                result += _symbol;
                if (filters.Length > 1)
                {
                    for (ushort i = 1; i < filters.Length; i++)
                    {
                        result = result + "," + _root + filters[i];
                    }
                }
                return result;
            }

            /// <summary>
            /// Helper method to validate a symbol
            /// </summary>
            /// <param name="symbol">the symbol to check</param>
            /// <returns>is the symbol valid</returns>
            private bool IsValid(string symbol)
            {
                bool result = false;
                if (_symbol.IndexOfAny(new char[] { '!', '@' }) < 0)
                {
                    result = true;
                }
                return result;
            }
            public override bool Equals(object obj)
            {
                bool result = false;
                if (obj is Entry)
                {
                    Entry objEntry = (Entry)obj;
                    // Root and Wildcard are left out of the comparison because both are derived
                    // from _symbol.
                    result = (objEntry._symbol == _symbol && objEntry._books == _books && objEntry._volume == _volume && objEntry._filter == _filter);
                }
                return result;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Method used internally to test if a symbol type is included
            /// </summary>
            /// <param name="type">symbol type</param>
            /// <returns>Is the symbol included</returns>
            public bool IncludesSymbolType(Symbol.TypeConstants type)
            {
                bool result = false;
                // Only futures and future options can match; every other type returns false.
                if (velroria.Symbol.TypeConstants.Future == type || velroria.Symbol.TypeConstants.FutureOption == type)
                {
                    string[] parts = _filter.Split(new char[] { ',' });
                    foreach (string part in parts)
                    {
                        // Futures match a "^F" part or a '*' followed by a digit, such as "*1".
                        // Options match any part starting with "^O". One matching part is enough.
                        switch (type)
                        {
                            case velroria.Symbol.TypeConstants.Future:
                                result = ("^F" == part || (part.Length > 1 && '*' == part[0] && Char.IsDigit(part[1])));
                                break;
                            case velroria.Symbol.TypeConstants.FutureOption:
                                result = part.StartsWith("^O");
                                break;
                        }
                        if (result)
                        {
                            break;
                        }
                    }
                }
                return result;
            }
        }
    }
}
