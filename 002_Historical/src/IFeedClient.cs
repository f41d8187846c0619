using System;

namespace velroria
{
	/// <summary>
	/// Feed client interface used by quotes and symbol lists to reach their parent feed
	/// </summary>
	internal interface IFeedClient
	{
		/// <summary>
		/// Bid and ask filter mode
		/// </summary>
		Filter Filter { get; set; }
		/// <summary>
		/// Registration state of the client
		/// </summary>
		bool Registered { get; set; }
		/// <summary>
		/// List of requested symbols
		/// </summary>
		ISymbolList SymbolList { get; }

		/// <summary>
		/// Raise a new timestamp event
		/// </summary>
		void EventNewTimestamp(DateTime timestamp);
		/// <summary>
		/// Raise a new quote event
		/// </summary>
		void EventNewQuote(Quote quote);
		/// <summary>
		/// Raise a new book quote event
		/// </summary>
		void EventNewBookQuote(BookQuote bookQuote);
		/// <summary>
		/// Raise a new message event
		/// </summary>
		void EventNewMessage(velroria.Parser.Stream message);
		/// <summary>
		/// Raise a new end of day message event
		/// </summary>
		void EventNewEODMessage(velroria.Parser.Stream message);
		/// <summary>
		/// Raise a new OHLC quote event
		/// </summary>
		void EventNewOHLCQuote(OHLCQuote ohlcQuote);
		/// <summary>
		/// Raise an error event
		/// </summary>
		void EventError(Error error, string description);
		/// <summary>
		/// Test whether a symbol is requested
		/// </summary>
		bool ContainsSymbol(string symbol);

		/// <summary>
		/// Raised when the symbol list changes
		/// </summary>
		event EventHandler SymbolsChanged;
	}
}
