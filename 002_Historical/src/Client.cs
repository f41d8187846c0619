using System;
using System.Collections.Generic;
using System.Diagnostics;

using velroria.Parser;

namespace velroria
{
        /// <summary>
    /// The client class is a quote client to monitor and post quote, books, OHLC bars, and other messages based on a symbol list.
    /// 
    /// The client class is a quote client based on a list of symbols (and filter). A client can be only for quote, or only for books, or
    /// only for OHLC bars, or any combination. A client can also receive all raw messages and fundamental messages.
    /// </summary>
    public class Client : IFeedClient
    {
        /// <summary>
        /// Delegate used for the NewTimestamp event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">NewTimestampEventArgs</param>
        public delegate void NewTimestampEventHandler(object sender, NewTimestampEventArgs e);
        /// <summary>
        /// NewTimestamp event arguments
        /// </summary>
        public class NewTimestampEventArgs : EventArgs
        {
            protected internal DateTime _timestamp;
            internal NewTimestampEventArgs(DateTime timestamp)
            {
                _timestamp = timestamp;
            }
            /// <summary>
            /// System timestamp when event was raised
            /// </summary>
            public DateTime Timestamp { get { return _timestamp; } }
        };
        /// <summary>
        /// Delegate used for the NewQuote event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">NewQuoteEventArgs</param>
        public delegate void NewQuoteEventHandler(object sender, NewQuoteEventArgs e);
        /// <summary>
        /// NewQuote event arguments
        /// </summary>
        public class NewQuoteEventArgs : EventArgs
        {
            protected Quote _quote;
            internal NewQuoteEventArgs(Quote quote)
            {
                _quote = quote;
            }
            /// <summary>
            /// Quote structure
            /// </summary>
            public Quote Quote { get { return _quote; } }
        };
        /// <summary>
        /// Delegate used for the NewBookQuote event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">NewBookQuoteEventArgs</param>
        public delegate void NewBookQuoteEventHandler(object sender, NewBookQuoteEventArgs e);
        /// <summary>
        /// NewBookQuote event arguments
        /// </summary>
        public class NewBookQuoteEventArgs : EventArgs
        {
            protected BookQuote _bookQuote;
            internal NewBookQuoteEventArgs(BookQuote bookQuote)
            {
                _bookQuote = bookQuote;
            }
            /// <summary>
            /// BookQuote structure
            /// </summary>
            public BookQuote BookQuote { get { return _bookQuote; } }
        };
        /// <summary>
        /// Delegate used for the NewMessage event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">NewMessageEventArgs</param>
        public delegate void NewMessageEventHandler(object sender, NewMessageEventArgs e);
        /// <summary>
        /// NewMessage event arguments
        /// </summary>
        public class NewMessageEventArgs : EventArgs
        {
            protected byte[] _message;
            protected DateTime _timestamp;
            /// <summary>
            /// This overload leaves Timestamp at default(DateTime). The message and EOD
            /// notifications in this class use the two-argument form.
            /// </summary>
            internal NewMessageEventArgs(byte[] message)
            {
                _message = message;
            }
            internal NewMessageEventArgs(byte[] message, DateTime timestamp)
            {
                _message = message;
                _timestamp = timestamp;
            }
            /// <summary>
            /// Message (byte[]) received
            /// </summary>
            public byte[] Message { get { return _message; } }
            /// <summary>
            /// System timestamp
            /// </summary>
            public DateTime Timestamp { get { return _timestamp; } }
        }
        /// <summary>
        /// Delegate used for the NewOHLCQuote event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">NewOHLCEventArgs</param>
        public delegate void NewOHLCQuoteEventHandler(object sender, NewOHLCQuoteEventArgs e);
        /// <summary>
        /// NewOHLCQuote event arguments
        /// </summary>
        public class NewOHLCQuoteEventArgs : EventArgs
        {
            protected OHLCQuote _ohlcQuote;
            internal NewOHLCQuoteEventArgs(OHLCQuote ohlcQuote)
            {
                _ohlcQuote = ohlcQuote;
            }
            /// <summary>
            /// OHLCQuote structure
            /// </summary>
            public OHLCQuote OHLCQuote { get { return _ohlcQuote; } }
        }
        /// <summary>
        /// Delegate used for the Error event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">ErrorEventArgs</param>
        public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
        /// <summary>
        /// Error event args
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            protected Error _error;
            protected string _description;
            internal ErrorEventArgs(Error error, string description)
            {
                _error = error;
                _description = description;
            }
            /// <summary>
            /// Feed error code
            /// </summary>
            public Error Error { get { return _error; } }
            /// <summary>
            /// Description of error
            /// </summary>
            public string Description { get { return _description; } }
        }

        /// <summary>
        /// Called when the feed handler sends a new heartbeat
        /// </summary>
        public event NewTimestampEventHandler NewTimestamp;
        /// <summary>
        /// Called when a symbol receives an update in the feed
        /// </summary>
        public event NewQuoteEventHandler NewQuote;
        /// <summary>
        /// Called when a symbol receives a quote level II update in the feed
        /// </summary>
        public event NewBookQuoteEventHandler NewBookQuote;
        /// <summary>
        /// Called when a symbol interval begins or ends 
        /// </summary>
        public event NewOHLCQuoteEventHandler NewOHLCQuote;
        /// <summary>
        /// Called when any message is received (TCP stream)
        /// </summary>
        public event NewMessageEventHandler NewMessage;
        /// <summary>
        /// Called whenever any message is received for a given fundamental message type before EOD begins / marks end of data.
        /// </summary>
        public event NewMessageEventHandler NewEODMessage;
        /// <summary>
        /// Called when an error is generated by the feed handler
        /// </summary>
        public event ErrorEventHandler Error;

        /// <summary>
        /// Called when the symbol list is set or changed (should not be called before adding to Connection using RegisterClient method)
        /// </summary>
        public event EventHandler SymbolsChanged;

        /// <summary>
        /// The filter type of the client (Quote, Book, or OHLC bars)
        /// </summary>
        public Filter Filter
        {
            get { return _filter; }
            // Goes through SetFilter so that registration follows the new filter.
            set { SetFilter(value); }
        }

        /// <summary>
        /// Returns if the client is registered
        /// </summary>
        bool IFeedClient.Registered { get { return (_registered); } set { _registered = value; } }

        /// <summary>
        /// List of symbols to monitor
        /// </summary>
        public string Symbols
        {
            get { return _symbols; }
            // Goes through SetSymbols so that registration and SymbolsChanged follow the new list.
            set { SetSymbols(value); }
        }

        /// <summary>
        /// Internal property used to get access to the associated symbol list
        /// </summary>
        ISymbolList IFeedClient.SymbolList { get { return (_symbolList); } }

        /// <summary>
        /// List of exchanges to monitor (depricated - use synbols instead)
        /// </summary>
        public string Exchanges
        {
            get { return _exchanges; }
            set { SetExchanges(value); }
        }
        /// <summary>
        /// Returns the value of a property
        /// </summary>
        /// <param name="property">The name of the property</param>
        public object GetProperty(string property)
        {
            // No property names are handled, so every call ends in the "Invalid property"
            // exception.
            object result = null;
            if (result == null)
            {
                throw new Exception("Invalid property");
            }
            return result;
        }
        /// <summary>
        /// Sets the value of a property
        /// </summary>
        /// <param name="property">The name of the property</param>
        /// <param name="value">The value of the property</param>
        public void SetProperty(string property, object value)
        {
            // No property names are handled, so every call ends in the "Invalid property"
            // exception.
            switch (property)
            {
                default:
                    throw new Exception("Invalid property");
            }
        }
        /// <summary>
        /// Returns the latest quote for a symbol
        /// </summary>
        /// <param name="symbol">The symbol for the quote to be returned</param>
        /// <returns>The latest available quote</returns>
        public Quote GetQuote(string symbol)
        {
            // Reads the shared Connection cache and not this client's symbol list, so any symbol
            // the processor has cached is returned. The result is null when the symbol is absent
            // or no processor exists.
            return (Connection.GetQuote(symbol));
        }
        /// <summary>
        /// Returns the latest quote level II for a symbol
        /// </summary>
        /// <param name="symbol">The symbol for the quote to be returned</param>
        /// <returns>The latest available quote level II</returns>
        public BookQuote GetBookQuote(string symbol)
        {
            return (Connection.GetBookQuote(symbol));
        }
        /// <summary>
        /// Returns the latest volume quote for a symbol
        /// </summary>
        /// <param name="symbol">The symbol for the quote to be returned</param>
        /// <returns>The latest available volume quote</returns>
        public CumulativeVolume GetCumulativeVolume(string symbol)
        {
            return Connection.GetCumulativeVolume(symbol);
        }

        /// <summary>
        /// Notify from Feed of a timestamp
        /// </summary>
        /// <param name="timestamp">System timestamp</param>
        void IFeedClient.EventNewTimestamp(DateTime timestamp)
        {
            if (NewTimestamp != null)
            {
                NewTimestamp(this, new NewTimestampEventArgs(timestamp));
            }
        }
        /// <summary>
        /// Notify from Feed of a new quote
        /// </summary>
        /// <param name="quote">The new quote</param>
        void IFeedClient.EventNewQuote(Quote quote)
        {
            // Connection passes a quote here only when Filter is Unfiltered, or when Filter is the
            // default value and the symbol list contains the quote's symbol.
            if (NewQuote != null)
            {
                NewQuote(this, new NewQuoteEventArgs(quote));
            }
        }
        /// <summary>
        /// Notify from Feed of a new book quote
        /// </summary>
        /// <param name="bookQuote">The new book quote</param>
        void IFeedClient.EventNewBookQuote(BookQuote bookQuote)
        {
            if (NewBookQuote != null)
            {
                NewBookQuote(this, new NewBookQuoteEventArgs(bookQuote));
            }
        }
        /// <summary>
        /// Notify from Feed of a new OHLC quote
        /// </summary>
        /// <param name="ohlcQuote">The new OHLC quote</param>
        void IFeedClient.EventNewOHLCQuote(OHLCQuote ohlcQuote)
        {
            if (NewOHLCQuote != null)
            {
                NewOHLCQuote(this, new NewOHLCQuoteEventArgs(ohlcQuote));
            }
        }
        /// <summary>
        /// Notify from Feed of a new data feed message
        /// </summary>
        /// <param name="message">The message received</param>
        void IFeedClient.EventNewMessage(Stream message)
        {
            // Connection calls this only for clients whose Filter is Filter.Raw. It runs on
            // Connection's message thread before the message is parsed, so a slow handler holds up
            // all further processing.
            if (NewMessage != null)
            {
                NewMessage(this, new NewMessageEventArgs(message.Buffer, message.Timestamp));
            }
        }
        /// <summary>
        /// Notify from Feed of a new fundamental message.
        /// </summary>
        /// <param name="message">The message received</param>
        void IFeedClient.EventNewEODMessage(Stream message)
        {
            // Connection calls this for every client that is not Raw, whatever its symbols, and
            // only when the feed processor is enabled and the parsed message is a MessageEOD.
            if (NewEODMessage != null)
            {
                NewEODMessage(this, new NewMessageEventArgs(message.Buffer, message.Timestamp));
            }
        }
        /// <summary>
        /// Notify from Feed of an error
        /// </summary>
        /// <param name="error">The error defined in feed</param>
        /// <param name="description">Description of error</param>
        void IFeedClient.EventError(Error error, string description)
        {
            // Errors reach every registered client, whatever its filter.
            if (Error != null)
            {
                Error(this, new ErrorEventArgs(error, description));
            }
        }

        /// <summary>
        /// Method used to set the Filter property and handle changes
        /// </summary>
        /// <param name="filter">The new filter type</param>
        protected void SetFilter(Filter filter)
        {
            try
            {
                // Nothing happens when the value is unchanged. Otherwise registration follows the
                // filter: NoFilter unregisters a registered client, and any other value registers
                // an unregistered one. Connection writes _registered back through
                // IFeedClient.Registered.
                if (_filter != filter)
                {
                    _filter = filter;
                    if (Filter.NoFilter == _filter && _registered)
                    {
                        Connection.UnregisterClient(this);
                    }
                    else if (Filter.NoFilter != _filter && !_registered)
                    {
                        Connection.RegisterClient(this);
                    }
                }
            }
            catch (Exception e)
            {
                if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error setting client filter to '{0}': {1}", filter.ToString(), e.Message);
                throw;
            }
        }
        /// <summary>
        /// Method used to set the Symbols property and handle changes
        /// </summary>
        /// <param name="symbols">The new symbol list</param>
        protected void SetSymbols(string symbols)
        {
            try
            {
                // _symbols keeps the string exactly as given, while _symbolList parses it. Only a
                // list that reports HasChanged triggers registration and the SymbolsChanged event.
                _symbols = symbols;
                _symbolList.Symbols = symbols;   
                if (_symbolList.HasChanged)
                {
                    // Registration has to come before the event: Connection subscribes to
                    // SymbolsChanged inside RegisterClient, so a first symbol list raised before
                    // registering would never reach Connection.client_SymbolsChanged.
                    if (!_registered)
                    {
                        Connection.RegisterClient(this);
                    }
                    if (SymbolsChanged != null)
                    {
                        SymbolsChanged(this, new EventArgs());
                    }
                    // Cleared only after every SymbolsChanged handler has run, including
                    // Connection's merge of all client lists. A handler that throws leaves
                    // HasChanged set, and the exception is traced and rethrown below.
                    _symbolList.HasChanged = false;
                }
            }
            catch (Exception e)
            {
                if (Connection.TraceErrors) System.Diagnostics.Trace.TraceError("Error setting client symbol list to '{0}': {1}", symbols, e.Message);
                throw;
            }
        }
        /// <summary>
        /// Method used to set the Exchanges property and handle changes
        /// </summary>
        /// <param name="exchanges">The new exchange list</param>
        protected void SetExchanges(string exchanges)
        {
            // Only stored; nothing in this class reads the value back except the Exchanges getter.
            _exchanges = exchanges;
        }
        /// <summary>
        /// Called by feed to determine if a client contains a symbol
        /// </summary>
        /// <param name="symbol">Symbol to check for</param>
        /// <returns>Boolean indicating if the symbol is contained</returns>
        bool IFeedClient.ContainsSymbol(string symbol)
        {
            // Returns false when there is no symbol list.
            bool contains = (_symbolList != null && _symbolList.ContainsSymbol(symbol));
            return (contains);
        }

        protected string _symbols = "";
        protected string _exchanges = "";
        /// <summary>
        /// Chosen once, at construction, from Connection's StreamingVersion: SymbolListEx for
        /// versions starting with "3", SymbolList otherwise. Changing StreamingVersion later does
        /// not replace a list that already exists.
        /// </summary>
        internal ISymbolList _symbolList = Connection.CreateSymbolList();
        /// <summary>
        /// A new client starts at default(Filter). Connection treats that value as "deliver by
        /// symbol list", and registering such a client does not open the connection by itself.
        /// </summary>
        protected Filter _filter;
        /// <summary>
        /// Mirrors Connection's view of this client and is written through IFeedClient.Registered
        /// by RegisterClient and UnregisterClient.
        /// </summary>
        protected bool _registered = false;
    }
}
