/*
 * Turns parsed feed messages into cached per-symbol market state and raises events when that state
 * changes. ProcessMessage is the single entry point. It picks a handler from the message's type
 * and record. Each handler finds or creates the symbol's Quote, BookQuote, CumulativeVolume or
 * OHLCQuote in static dictionaries keyed by symbol, applies the message, and usually raises the
 * matching event with the updated object. A quote holds a 'combined' session for the current day
 * and a 'previous' session; SessionDayCompare checks each message's Day to pick one of them or to
 * roll the current session into previous. Timestamp messages set a shared clock that stands in for
 * any message without an exchange time, shifted by its delay and by the equity hour correction.
 * The caches and clock are static, so all instances share them, while event subscriptions belong
 * to each instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using velroria;

namespace velroria
{
	internal class FeedProcessor
	{
		/// <summary>
		/// Each of the four EventArgs classes wraps one value passed to its constructor and exposes
		/// it only through a getter. For quotes and books that value is the cached object itself,
		/// which later messages for the same symbol keep changing.
		/// </summary>
		public class NewTimestampEventArgs : EventArgs
		{
			protected DateTime _timestamp;
			public NewTimestampEventArgs(DateTime timestamp)
			{
				this._timestamp = timestamp;
			}
			public DateTime Timestamp
			{
				get
				{
					return this._timestamp;
				}
			}
		}
		public delegate void NewTimestampEventHandler(object sender, NewTimestampEventArgs e);
		public class NewQuoteEventArgs : EventArgs
		{
			protected Quote _quote;
			public NewQuoteEventArgs(Quote quote)
			{
				this._quote = quote;
			}
			public Quote Quote
			{
				get
				{
					return this._quote;
				}
			}
		}
		public delegate void NewQuoteEventHandler(object sender, NewQuoteEventArgs e);
		public class NewBookQuoteEventArgs : EventArgs
		{
			protected BookQuote _bookQuote;
			public NewBookQuoteEventArgs(BookQuote bookQuote)
			{
				this._bookQuote = bookQuote;
			}
			public BookQuote BookQuote
			{
				get
				{
					return this._bookQuote;
				}
			}
		}
		public delegate void NewBookQuoteEventHandler(object sender, NewBookQuoteEventArgs e);
		public class NewOHLCQuoteEventArgs : EventArgs
		{
			protected OHLCQuote _ohlcQuote;
			public NewOHLCQuoteEventArgs(OHLCQuote ohlcQuote)
			{
				this._ohlcQuote = ohlcQuote;
			}
			public OHLCQuote OHLCQuote
			{
				get
				{
					return this._ohlcQuote;
				}
			}
		}
		public delegate void NewOHLCQuoteEventHandler(object sender, NewOHLCQuoteEventArgs e);
		/// <summary>
		/// These are the backing delegates for the four public events. The custom add and remove
		/// accessors below change them, and the EventNew methods invoke them.
		/// </summary>
		private NewTimestampEventHandler NewTimestampEvent;
		private NewQuoteEventHandler NewQuoteEvent;
		private NewBookQuoteEventHandler NewBookQuoteEvent;
		private NewOHLCQuoteEventHandler NewOHLCQuoteEvent;
		/// <summary>
		/// The feed clock. It starts at the machine's local time and is replaced by every timestamp
		/// message. Handlers use it, shifted by delay and correction, for messages that carry no
		/// exchange time.
		/// </summary>
		private static DateTime _timestamp = CSTNow();
		/// <summary>
		/// The per-symbol caches are static, so every FeedProcessor shares them. A symbol maps to
		/// at most one object of each kind, and the Create methods overwrite any existing entry.
		/// </summary>
		private static Dictionary<string, Quote> _quotes = new Dictionary<string, Quote>();
		private static Dictionary<string, BookQuote> _bookQuotes = new Dictionary<string, BookQuote>();
		private static Dictionary<string, CumulativeVolume> _cumulativeVolumes = new Dictionary<string, CumulativeVolume>();
		private static Dictionary<string, OHLCQuote> _ohlcQuotes = new Dictionary<string, OHLCQuote>();
		/// <summary>
		/// MethodImplOptions.Synchronized on these accessors locks on this instance. Concurrent
		/// subscribe and unsubscribe calls on one processor therefore do not lose handlers from the
		/// combined delegate.
		/// </summary>
		public event NewTimestampEventHandler NewTimestamp
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.NewTimestampEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.NewTimestampEvent -= value;
			}
		}
		public event NewQuoteEventHandler NewQuote
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.NewQuoteEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.NewQuoteEvent -= value;
			}
		}
		public event NewBookQuoteEventHandler NewBookQuote
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.NewBookQuoteEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.NewBookQuoteEvent -= value;
			}
		}
		public event NewOHLCQuoteEventHandler NewOHLCQuote
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.NewOHLCQuoteEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.NewOHLCQuoteEvent -= value;
			}
		}
		/// <summary>
		/// Returns the live static dictionary, not a copy. Callers see later updates, but a
		/// reference taken before ClearCache keeps pointing at the old dictionary.
		/// </summary>
		public Dictionary<string, Quote> Quotes
		{
			get
			{
				return _quotes;
			}
		}
		public Dictionary<string, BookQuote> BookQuotes
		{
			get
			{
				return _bookQuotes;
			}
		}
		public Dictionary<string, OHLCQuote> OHLCQuotes
		{
			get
			{
				return _ohlcQuotes;
			}
		}
		public Dictionary<string, CumulativeVolume> CumulativeVolumes
		{
			get
			{
				return _cumulativeVolumes;
			}
		}
		/// <summary>
		/// Assigns new empty dictionaries instead of clearing the old ones, so dictionaries and
		/// objects already handed out stay as they were. The feed clock and event subscriptions are
		/// not reset. Because the caches are static, this empties them for every instance.
		/// </summary>
		public void ClearCache()
		{
			_quotes = new Dictionary<string, Quote>();
			_bookQuotes = new Dictionary<string, BookQuote>();
			_cumulativeVolumes = new Dictionary<string, CumulativeVolume>();
			_ohlcQuotes = new Dictionary<string, OHLCQuote>();
		}
		/// <summary>
		/// Returns the machine's local time unchanged. It is used only to seed the feed clock
		/// before the first timestamp message arrives.
		/// </summary>
		private static DateTime CSTNow()
		{
			return DateTime.Now;
		}
		/// <summary>
		/// Raises NewTimestamp only when at least one handler is attached; the other EventNew
		/// methods share this null check. Handlers run synchronously on the thread that is
		/// processing the message.
		/// </summary>
		private void EventNewTimestamp(DateTime timestamp)
		{
			if (this.NewTimestampEvent != null)
			{
				this.NewTimestampEvent(this, new NewTimestampEventArgs(timestamp));
			}
		}
		private void EventNewQuote(Quote quote)
		{
			if (this.NewQuoteEvent != null)
			{
				this.NewQuoteEvent(this, new NewQuoteEventArgs(quote));
			}
		}
		private void EventNewBookQuote(BookQuote bookQuote)
		{
			if (this.NewBookQuoteEvent != null)
			{
				this.NewBookQuoteEvent(this, new NewBookQuoteEventArgs(bookQuote));
			}
		}
		private void EventNewOHLCQuote(OHLCQuote ohlcQuote)
		{
			if (this.NewOHLCQuoteEvent != null)
			{
				this.NewOHLCQuoteEvent(this, new NewOHLCQuoteEventArgs(ohlcQuote));
			}
		}
		/// <summary>
		/// Dispatches in a fixed order: timestamps first, then anything with Record '2' or any
		/// refresh, then book messages, volume, and OHLC. Any other type returns false. The order
		/// matters, because a message that has Record '2' and is also a book or volume type goes
		/// down the quote path. A handler exception is caught, traced with the raw buffer read as
		/// ASCII when TraceErrors is set, and reported as false, so one bad message does not stop
		/// the feed.
		/// </summary>
		public bool ProcessMessage(Parser.Message message)
		{
			bool result;
			try
			{
				if (message is Parser.MessageTimestamp)
				{
					result = this.ProcessTimestampMessage(message);
				}
				else
				{
					if ('2' == message.Record || message is Parser.MessageRefresh)
					{
						result = this.ProcessQuoteMessage(message);
					}
					else
					{
						if (message is Parser.Message3B || message is Parser.MessageBook)
						{
							result = this.ProcessBookQuoteMessage(message);
						}
						else
						{
							if (message is Parser.MessageVolume)
							{
								result = this.ProcessVolumeMessage(message);
							}
							else
							{
								if (message is Parser.MessageOHLC)
								{
									result = this.ProcessOHLCMessage(message);
								}
								else
								{
									result = false;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (Connection.TraceErrors)
				{
					Trace.TraceError("Error processing message: {0}\nSource: {1}", ex.Message, (message.Stream != null) ? Encoding.ASCII.GetString(message.Stream.Buffer) : "empty");
				}
				result = false;
			}
			return result;
		}
		private bool ProcessTimestampMessage(Parser.Message message)
		{
			return this.ProcessTimestamp((Parser.MessageTimestamp)message);
		}
		/// <summary>
		/// Finds or creates the symbol's Quote and rolls its sessions forward when the message
		/// belongs to a later day. It then passes the message to the handler for its exact type and
		/// raises NewQuote if that handler reports an update. It returns true even when the message
		/// is ignored or no quote is available.
		/// </summary>
		private bool ProcessQuoteMessage(Parser.Message message)
		{
			bool result = true;
			bool ignore = false;
			// Record '2' messages are dropped when the subrecord is '4' or the Day is 0. They are
			// also dropped when the session is 'T' and the subrecord is '1', '2' or '3'. Refresh
			// messages with another record are never filtered here.
			if ('2' == message.Record)
			{
				ignore = ('4' == message.Subrecord || 0 == message.Day || ('T' == message.Session && ('1' == message.Subrecord || '2' == message.Subrecord || '3' == message.Subrecord)));
			}
			if (!ignore)
			{
				Quote quote = this.FindQuote(message.Symbol);
				// Only a refresh or a Message21 can create a quote. Other quote messages for an
				// unknown symbol are skipped until one of those two arrives.
				if (quote == null)
				{
					if (message is Parser.MessageRefresh || message is Parser.Message21)
					{
						quote = this.CreateNewQuote(message.Symbol, message.Delay);
					}
				}
				else
				{
					// A recovery refresh for a symbol that is already cached is not applied.
					// Clearing the local reference skips both processing and the event, so the
					// cached quote stays unchanged.
					if (message is Parser.MessageRefresh && ((Parser.MessageRefresh)message).Recovery)
					{
						quote = null;
					}
				}
				if (quote != null)
				{
					if (0 != message.Day)
					{
						Session currentSession = quote.Sessions["combined"];
						if (currentSession != null)
						{
							Session previousSession = quote.Sessions["previous"];
							// Rollover happens when the message day is later than the combined
							// session's day. The combined session becomes 'previous', replacing
							// the old one, and a fresh combined session flagged 'p' takes its
							// place. The symbol's cumulative volume is rolled over too. This runs
							// before the type handler, so the handler then routes the message to
							// the new current session.
							if (this.SessionDayCompare(currentSession.Day, message.Day) > 0)
							{
								quote.AddSession("previous", currentSession);
								quote.AddSession("combined", new Session());
								quote.Sessions["combined"].SetFlag(SessionFlags.Session, 'p');
								CumulativeVolume cumulativeVolume = this.FindCumulativeVolume(quote.Symbol);
								if (cumulativeVolume != null)
								{
									cumulativeVolume.Rollover(message);
								}
							}
							else
							{
								// A message from an earlier day needs a session to land in. If the
								// quote has no previous session, an empty one is added, and the
								// handlers accept it because a session with Day 0 counts as a
								// match.
								if (this.SessionDayCompare(currentSession.Day, message.Day) < 0)
								{
									if (previousSession == null)
									{
										previousSession = new Session();
										quote.AddSession("previous", previousSession);
									}
								}
							}
						}
					}
					bool updated = false;
					// MessageRefresh2 is tested before MessageRefresh, so a message that matches
					// both types gets the Refresh2 handler. Trade messages (27 and 2A) also feed
					// their price and size into the symbol's cumulative volume, but only when
					// their handler reports an update.
					if (message is Parser.Message20)
					{
						updated = this.ProcessMessage20(quote, (Parser.Message20)message);
					}
					else
					{
						if (message is Parser.Message21)
						{
							updated = this.ProcessMessage21(quote, (Parser.Message21)message);
						}
						else
						{
							if (message is Parser.Message27)
							{
								updated = this.ProcessMessage27(quote, (Parser.Message27)message);
								if (updated)
								{
									CumulativeVolume tradeVolume = this.FindCumulativeVolume(message.Symbol);
									if (tradeVolume != null)
									{
										Parser.Message27 tradeMessage = (Parser.Message27)message;
										tradeVolume.Update(tradeMessage.Trade, tradeMessage.TradeSize, message);
									}
								}
							}
							else
							{
								if (message is Parser.Message28)
								{
									updated = this.ProcessMessage28(quote, (Parser.Message28)message);
								}
								else
								{
									if (message is Parser.Message2A)
									{
										updated = this.ProcessMessage2A(quote, (Parser.Message2A)message);
										if (updated)
										{
											CumulativeVolume tradeVolume = this.FindCumulativeVolume(message.Symbol);
											if (tradeVolume != null)
											{
												Parser.Message2A tradeMessage = (Parser.Message2A)message;
												tradeVolume.Update(tradeMessage.Trade, tradeMessage.TradeSize, message);
											}
										}
									}
									else
									{
										if (message is Parser.MessageRefresh2)
										{
											updated = this.ProcessMessageRefresh2(quote, (Parser.MessageRefresh2)message);
										}
										else
										{
											if (message is Parser.MessageRefresh)
											{
												updated = this.ProcessMessageRefresh(quote, (Parser.MessageRefresh)message);
											}
										}
									}
								}
							}
						}
					}
					if (updated)
					{
						this.EventNewQuote(quote);
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Finds or creates the symbol's BookQuote. It applies either a 3B message, which merges
		/// into the existing book, or a full MessageBook replacement. It raises NewBookQuote when
		/// the handler reports an update, and always returns true.
		/// </summary>
		private bool ProcessBookQuoteMessage(Parser.Message message)
		{
			bool result = true;
			BookQuote bookQuote = this.FindBookQuote(message.Symbol);
			if (bookQuote == null)
			{
				if (message is Parser.MessageBook || message is Parser.Message3B)
				{
					bookQuote = this.CreateNewBookQuote(message.Symbol);
				}
			}
			if (bookQuote != null)
			{
				bool updated = false;
				if (message is Parser.Message3B)
				{
					updated = this.ProcessMessage3B(bookQuote, (Parser.Message3B)message);
				}
				if (message is Parser.MessageBook)
				{
					updated = this.ProcessMessageBook(bookQuote, (Parser.MessageBook)message);
				}
				if (updated)
				{
					this.EventNewBookQuote(bookQuote);
				}
			}
			return result;
		}
		/// <summary>
		/// Finds or creates the symbol's CumulativeVolume and applies the message. Unlike the other
		/// paths, no event is raised here, so consumers must read the CumulativeVolumes dictionary
		/// instead.
		/// </summary>
		private bool ProcessVolumeMessage(Parser.Message message)
		{
			bool result = true;
			CumulativeVolume cumulativeVolume = this.FindCumulativeVolume(message.Symbol);
			if (cumulativeVolume == null && message is Parser.MessageVolume)
			{
				cumulativeVolume = this.CreateNewCumulativeVolume(message.Symbol);
			}
			if (cumulativeVolume != null)
			{
				result = this.ProcessMessageVolume(cumulativeVolume, (Parser.MessageVolume)message);
			}
			return result;
		}
		/// <summary>
		/// Builds a new OHLCQuote for every message instead of updating one in place. The cache
		/// therefore keeps only the latest bar per symbol, whatever its Interval, and objects
		/// already given to subscribers are not changed afterwards. The message's Basecode becomes
		/// the bar's Unitcode. NewOHLCQuote is raised for every message.
		/// </summary>
		private bool ProcessOHLCMessage(Parser.Message message)
		{
			bool result = true;
			Parser.MessageOHLC messageOHLC = (Parser.MessageOHLC)message;
			OHLCQuote ohlcQuote = new OHLCQuote();
			ohlcQuote.Symbol = messageOHLC.Symbol;
			ohlcQuote.Timestamp = messageOHLC.Timestamp;
			ohlcQuote.Day = messageOHLC.Day;
			ohlcQuote.Unitcode = messageOHLC.Basecode;
			ohlcQuote.Interval = messageOHLC.Interval;
			ohlcQuote.Open = messageOHLC.Open;
			ohlcQuote.High = messageOHLC.High;
			ohlcQuote.Low = messageOHLC.Low;
			ohlcQuote.Close = messageOHLC.Close;
			ohlcQuote.Volume = messageOHLC.Volume;
			ohlcQuote.OpenInterest = messageOHLC.OpenInterest;
			if (_ohlcQuotes.ContainsKey(ohlcQuote.Symbol))
			{
				_ohlcQuotes[ohlcQuote.Symbol] = ohlcQuote;
			}
			else
			{
				_ohlcQuotes.Add(ohlcQuote.Symbol, ohlcQuote);
			}
			this.EventNewOHLCQuote(ohlcQuote);
			return result;
		}
		/// <summary>
		/// Sets the shared feed clock to the message's time, forward or back, before raising
		/// NewTimestamp. Later messages without an exchange time are stamped from this value.
		/// </summary>
		private bool ProcessTimestamp(Parser.MessageTimestamp message)
		{
			bool result = true;
			_timestamp = message.Timestamp;
			this.EventNewTimestamp(message.Timestamp);
			return result;
		}
		/// <summary>
		/// Applies a single-field update selected by Element and Modifier. The quote header is
		/// refreshed first. The message then goes to the combined session when the days match, to
		/// the previous session when that one matches, or, for element 'D' modifier '0' on a later
		/// day, to a newly rolled session. It always returns true, so NewQuote is raised for every
		/// Message20 that reaches this method.
		/// </summary>
		private bool ProcessMessage20(Quote quote, Parser.Message20 message)
		{
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			// Unitcode is taken from the first message only, so a later message with a different
			// Basecode does not change it. Every handler here follows the same rule.
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = message.Element;
			quote.Modifier = message.Modifier;
			quote.Exchange = message.Exchange;
			// Clone gives the quote its own copy of the raw bytes. Later reuse of the parser's
			// buffer therefore cannot change Source.
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			// A timestamp of DateTime.MinValue means the message carried no exchange time.
			bool hasExchangeTimestamp = message.Timestamp != DateTime.MinValue;
			// Without an exchange time, the feed clock is used. When TimestampDelayEnabled is set,
			// the clock is moved back by the numeric value of the Delay character, taken as
			// minutes. For example, a clock at 10:30:00 and a Delay with code value 15 give
			// 10:15:00. AdjustTimestamp then applies the hour correction, which differs by source.
			DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)message.Delay) : _timestamp;
			DateTime timestamp = this.AdjustTimestamp(hasExchangeTimestamp ? message.Timestamp : delayedTimestamp, message.Symbol, hasExchangeTimestamp);
			Session currentSession = quote.Sessions["combined"];
			Session previousSession = quote.Sessions["previous"];
			Session targetSession = null;
			char element = message.Element;
			char modifier = message.Modifier;
			// A session whose Day is still 0 accepts any message day, so a freshly created quote
			// takes its first update on the current-day route.
			if (currentSession != null && (0 == currentSession.Day || 0 == this.SessionDayCompare(currentSession.Day, message.Day)))
			{
				quote.Timestamp = timestamp;
				// On the current-day route only, the quote's own bid and ask fields change.
				// Elements '1' and '2' set ask and bid, and zero the matching size when the price
				// is 0. Elements '3' and '4' set ask or bid by modifier '1' or '2' and leave the
				// sizes alone.
				if ('0' == element && '<' == modifier)
				{
					quote.BidSize = message.Value;
				}
				else
				{
					if ('0' == element && '=' == modifier)
					{
						quote.AskSize = message.Value;
					}
					else
					{
						if ('1' == element)
						{
							quote.Ask = message.FValue;
							if (0f == quote.Ask)
							{
								quote.AskSize = 0u;
							}
						}
						else
						{
							if ('2' == element)
							{
								quote.Bid = message.FValue;
								if (0f == quote.Bid)
								{
									quote.BidSize = 0u;
								}
							}
							else
							{
								if ('3' == element)
								{
									if ('1' == modifier)
									{
										quote.Ask = message.FValue;
									}
									else
									{
										if ('2' == modifier)
										{
											quote.Bid = message.FValue;
										}
									}
								}
								else
								{
									if ('4' == element)
									{
										if ('1' == modifier)
										{
											quote.Ask = message.FValue;
										}
										else
										{
											if ('2' == modifier)
											{
												quote.Bid = message.FValue;
											}
										}
									}
								}
							}
						}
					}
				}
				targetSession = currentSession;
			}
			else
			{
				// Routing to the previous session clears the local previousSession. As a result,
				// the branches below that write to previousSession directly do nothing for
				// previous-day messages: 'C' with '1', '7' with '1', and 'E'.
				if (previousSession != null && (0 == previousSession.Day || 0 == this.SessionDayCompare(previousSession.Day, message.Day)))
				{
					targetSession = previousSession;
					previousSession = null;
				}
				else
				{
					// A later-day message with element 'D' and modifier '0' starts a new day here.
					// The combined session moves to previous, and a fresh combined session with
					// Session flag ' ' is seeded: Open1 is 0, and High, Low and Close1 are all set
					// to the value. The 'D' branch further down then sets Last and the 's' flag on
					// it.
					if (this.SessionDayCompare(currentSession.Day, message.Day) > 0 && 'D' == message.Element && '0' == message.Modifier)
					{
						previousSession = currentSession;
						currentSession = new Session();
						currentSession.SetFlag(SessionFlags.Session, ' ');
						quote.AddSession("combined", currentSession);
						quote.AddSession("previous", previousSession);
						currentSession.Open1 = 0f;
						currentSession.High = message.FValue;
						currentSession.Low = message.FValue;
						currentSession.Close1 = message.FValue;
						targetSession = currentSession;
					}
				}
			}
			if (targetSession != null)
			{
				// A session created without a day takes the first routed message's day. After
				// that, SessionDayCompare must return 0 for messages to reach it.
				if (0 == targetSession.Day)
				{
					targetSession.Day = message.Day;
				}
				targetSession.TradeSession = message.Session.ToString();
				// Element '0' with modifier '0', '1' or '2' sets Last and the session time. It
				// sets the Last flag to ' ', 'a' or 'b' to match the modifier.
				if ('0' == element && ('0' == modifier || '1' == modifier || '2' == modifier))
				{
					targetSession.Timestamp = timestamp;
					targetSession.Last = message.FValue;
					if (targetSession == previousSession && currentSession != null)
					{
						currentSession.Previous = targetSession.Last;
					}
					if ('0' == modifier)
					{
						targetSession.SetFlag(SessionFlags.Last, ' ');
					}
					else
					{
						if ('1' == modifier)
						{
							targetSession.SetFlag(SessionFlags.Last, 'a');
						}
						else
						{
							if ('2' == modifier)
							{
								targetSession.SetFlag(SessionFlags.Last, 'b');
							}
						}
					}
				}
				else
				{
					// Element '0' with modifier '>' adds the value to Volume and records it as
					// LastSize. For example, Volume 1200 plus a value of 300 gives 1500.
					// VolumeTimestamp moves only for exchange-stamped messages.
					if ('0' == element && '>' == modifier)
					{
						targetSession.LastSize = message.Value;
						targetSession.Volume += message.Value;
						if (hasExchangeTimestamp)
						{
							targetSession.VolumeTimestamp = message.Timestamp;
						}
					}
					else
					{
						// Elements '3' and '4' set Last, and also Close1 or Close2 respectively.
						// Both set the Last flag to 'c'.
						if ('3' == element)
						{
							targetSession.Timestamp = timestamp;
							targetSession.Last = message.FValue;
							if (targetSession == previousSession && currentSession != null)
							{
								currentSession.Previous = targetSession.Last;
							}
							targetSession.Close1 = message.FValue;
							targetSession.SetFlag(SessionFlags.Last, 'c');
						}
						else
						{
							if ('4' == element)
							{
								targetSession.Timestamp = timestamp;
								targetSession.Last = message.FValue;
								if (targetSession == previousSession && currentSession != null)
								{
									currentSession.Previous = targetSession.Last;
								}
								targetSession.Close2 = message.FValue;
								targetSession.SetFlag(SessionFlags.Last, 'c');
							}
							else
							{
								// Element 'C' with modifier '1' sets open interest on the previous
								// session, not on the target. Element '7' with modifier '1' does
								// the same for volume.
								if ('C' == element && '1' == modifier)
								{
									if (previousSession != null)
									{
										previousSession.OpenInterest = message.Value;
									}
								}
								else
								{
									if ('D' == element && '0' == modifier)
									{
										targetSession.Timestamp = timestamp;
										targetSession.Last = message.FValue;
										if (targetSession == previousSession && currentSession != null)
										{
											currentSession.Previous = targetSession.Last;
										}
										targetSession.SetFlag(SessionFlags.Last, 's');
									}
									else
									{
										// Elements '5' and '6' set High and Low along with their
										// flags. Any other modifier leaves the existing flag as it
										// was.
										if ('5' == element)
										{
											targetSession.Timestamp = timestamp;
											targetSession.High = message.FValue;
											if ('0' == modifier)
											{
												targetSession.SetFlag(SessionFlags.High, ' ');
											}
											else
											{
												if ('2' == modifier)
												{
													targetSession.SetFlag(SessionFlags.High, 'b');
												}
											}
										}
										else
										{
											if ('6' == element)
											{
												targetSession.Timestamp = timestamp;
												targetSession.Low = message.FValue;
												if ('0' == modifier)
												{
													targetSession.SetFlag(SessionFlags.Low, ' ');
												}
												else
												{
													if ('1' == modifier)
													{
														targetSession.SetFlag(SessionFlags.Low, 'a');
													}
												}
											}
											else
											{
												if ('7' == element && '1' == modifier)
												{
													if (previousSession != null)
													{
														previousSession.Volume = message.Value;
													}
												}
												else
												{
													// Element '7' with modifier '6' replaces Volume.
													// With an exchange time, a newer time wins even with
													// a smaller value, while an older or equal time can
													// only raise Volume. Without an exchange time, only
													// a larger value is accepted. For example, with 1000
													// stored at 10:00:01, 900 at 10:00:02 is taken, 900
													// at 10:00:00 is not, and 1100 at 10:00:00 is.
													// VolumeMessage keeps the raw message and its time.
													if ('7' == element && '6' == modifier)
													{
														if (hasExchangeTimestamp)
														{
															if (message.Timestamp > targetSession.VolumeTimestamp)
															{
																targetSession.Volume = message.Value;
																targetSession.VolumeTimestamp = message.Timestamp;
																targetSession.VolumeMessage = string.Format("{0} @ {1}", Encoding.ASCII.GetString(message.Stream.Buffer), message.Timestamp.ToString("HH:mm:ss.fff"));
															}
															else
															{
																if (message.Value > targetSession.Volume)
																{
																	targetSession.Volume = message.Value;
																	targetSession.VolumeMessage = string.Format("{0} @ {1}", Encoding.ASCII.GetString(message.Stream.Buffer), message.Timestamp.ToString("HH:mm:ss.fff"));
																}
															}
														}
														else
														{
															if (message.Value > targetSession.Volume)
															{
																targetSession.Volume = message.Value;
																targetSession.VolumeMessage = string.Format("{0} @ {1}", Encoding.ASCII.GetString(message.Stream.Buffer), delayedTimestamp.ToString("HH:mm:ss"));
															}
														}
													}
													else
													{
														// Element 'A' sets Open1, and fills Last, High and
														// Low only where they are still 0. It then clears
														// all flags and sets the Open and Last flags to ' ',
														// 'a' or 'b' by modifier. Any other modifier leaves
														// all flags cleared.
														if ('A' == element)
														{
															targetSession.Timestamp = timestamp;
															if (0f == targetSession.Last)
															{
																targetSession.Last = message.FValue;
																if (targetSession == previousSession && currentSession != null)
																{
																	currentSession.Previous = targetSession.Last;
																}
															}
															targetSession.Open1 = message.FValue;
															if (0f == targetSession.High)
															{
																targetSession.High = message.FValue;
															}
															if (0f == targetSession.Low)
															{
																targetSession.Low = message.FValue;
															}
															targetSession.ClearFlags();
															if ('0' == modifier)
															{
																targetSession.SetFlag(SessionFlags.Open, ' ');
																targetSession.SetFlag(SessionFlags.Last, ' ');
															}
															else
															{
																if ('1' == modifier)
																{
																	targetSession.SetFlag(SessionFlags.Open, 'a');
																	targetSession.SetFlag(SessionFlags.Last, 'a');
																}
																else
																{
																	if ('2' == modifier)
																	{
																		targetSession.SetFlag(SessionFlags.Open, 'b');
																		targetSession.SetFlag(SessionFlags.Last, 'b');
																	}
																}
															}
														}
														else
														{
															// Element 'E' writes Last and Timestamp to the
															// previous session and leaves the target session
															// untouched.
															if ('E' == element)
															{
																if (previousSession != null)
																{
																	previousSession.Last = message.FValue;
																}
																if (previousSession != null)
																{
																	previousSession.Timestamp = timestamp;
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Applies a multi-field update in which a zero value means the field is absent. A field is
		/// written only when it is nonzero or its Delete flag is set; with the flag set, the
		/// message value is written as is. Quote ask and bid change only on the current-day route.
		/// The previous session's volume, open interest and price are written only when the update
		/// was not itself routed to that session.
		/// </summary>
		private bool ProcessMessage21(Quote quote, Parser.Message21 message)
		{
			// Session 'R' messages for futures symbols are skipped but still return true. The
			// caller therefore raises NewQuote for a quote that did not change.
			if (message.Session == 'R')
			{
				Symbol symbol = new Symbol(message.Symbol);
				if (Symbol.TypeConstants.Future == symbol.Type)
				{
					return true;
				}
			}
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = '\0';
			quote.Modifier = '\0';
			quote.Exchange = message.Exchange;
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			// Session timestamps advance only for subrecords '1' and '6'. Other Message21
			// subrecords update values without moving the session time.
			bool updateTimestamp = '1' == message.Subrecord || '6' == message.Subrecord;
			bool hasExchangeTimestamp = message.Timestamp != DateTime.MinValue;
			DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)message.Delay) : _timestamp;
			DateTime timestamp = this.AdjustTimestamp(hasExchangeTimestamp ? message.Timestamp : delayedTimestamp, message.Symbol, hasExchangeTimestamp);
			Session currentSession = quote.Sessions["combined"];
			Session previousSession = quote.Sessions["previous"];
			Session targetSession = null;
			if (currentSession != null && (0 == currentSession.Day || 0 == this.SessionDayCompare(currentSession.Day, message.Day)))
			{
				quote.Timestamp = timestamp;
				if (message.DeleteAsk || 0f != message.Ask)
				{
					quote.Ask = message.Ask;
				}
				if (message.DeleteBid || 0f != message.Bid)
				{
					quote.Bid = message.Bid;
				}
				targetSession = currentSession;
			}
			else
			{
				if (previousSession != null && (0 == previousSession.Day || 0 == this.SessionDayCompare(previousSession.Day, message.Day)))
				{
					targetSession = previousSession;
					previousSession = null;
				}
			}
			if (targetSession != null)
			{
				if (0 == targetSession.Day)
				{
					targetSession.Day = message.Day;
				}
				targetSession.TradeSession = message.Session.ToString();
				if (updateTimestamp)
				{
					targetSession.Timestamp = timestamp;
				}
				if (message.DeleteOpen1 || 0f != message.Open1)
				{
					targetSession.Open1 = message.Open1;
				}
				if (message.DeleteOpen2 || 0f != message.Open2)
				{
					targetSession.Open2 = message.Open2;
				}
				if (message.DeleteHigh || 0f != message.High)
				{
					targetSession.High = message.High;
				}
				if (message.DeleteLow || 0f != message.Low)
				{
					targetSession.Low = message.Low;
				}
				// A settle price becomes Last with flag 's'. A DeleteSettle instead sets Last from
				// the message's Last when that is present or deleted, otherwise to 0, with flag '
				// '.
				if (message.DeleteSettle || 0f != message.Settle)
				{
					char lastFlag;
					if (message.DeleteSettle)
					{
						lastFlag = ' ';
						targetSession.Last = ((message.DeleteLast || 0f != message.Last) ? message.Last : 0f);
					}
					else
					{
						lastFlag = 's';
						targetSession.Last = message.Settle;
					}
					if (targetSession == previousSession && currentSession != null)
					{
						currentSession.Previous = targetSession.Last;
					}
					targetSession.SetFlag(SessionFlags.Last, lastFlag);
				}
				else
				{
					if (message.DeleteLast || 0f != message.Last)
					{
						targetSession.Last = message.Last;
						if (targetSession == previousSession && currentSession != null)
						{
							currentSession.Previous = targetSession.Last;
						}
					}
				}
				if (message.DeleteClose1 || 0f != message.Close1)
				{
					targetSession.Close1 = message.Close1;
				}
				if (message.DeleteClose2 || 0f != message.Close2)
				{
					targetSession.Close2 = message.Close2;
				}
				// Volume normally only grows: a larger CurrentVolume replaces it. A smaller one is
				// accepted only from an exchange-stamped subrecord '1' message that is newer than
				// VolumeTimestamp. For example, 5000 stored at 14:00:00 is lowered to 4800 by such
				// a message at 14:00:05, but not by one at 13:59:59.
				if (message.DeleteCurrentVolume || 0u != message.CurrentVolume)
				{
					if (message.CurrentVolume > targetSession.Volume)
					{
						targetSession.Volume = message.CurrentVolume;
						if (hasExchangeTimestamp)
						{
							targetSession.VolumeTimestamp = message.Timestamp;
						}
						targetSession.VolumeMessage = (hasExchangeTimestamp ? string.Format("{0} @ {1}", Encoding.ASCII.GetString(message.Stream.Buffer), message.Timestamp.ToString("HH:mm:ss.fff")) : string.Format("{0} @ {1}", Encoding.ASCII.GetString(message.Stream.Buffer), delayedTimestamp.ToString("HH:mm:ss")));
					}
					else
					{
						if (hasExchangeTimestamp && '1' == message.Subrecord && message.CurrentVolume < targetSession.Volume && message.Timestamp > targetSession.VolumeTimestamp)
						{
							targetSession.Volume = message.CurrentVolume;
							targetSession.VolumeTimestamp = message.Timestamp;
							targetSession.VolumeMessage = string.Format("{0} @ {1}", Encoding.ASCII.GetString(message.Stream.Buffer), message.Timestamp.ToString("HH:mm:ss.fff"));
						}
					}
				}
				// Day is overwritten here whenever the message has one, not just when the session
				// had none as above. TradeSession is likewise rewritten only when Session is
				// nonzero.
				if (0 != message.Day)
				{
					targetSession.Day = message.Day;
				}
				if (0 != message.Session)
				{
					targetSession.TradeSession = message.Session.ToString();
				}
			}
			if (previousSession != null)
			{
				if (message.DeletePreviousVolume || 0u != message.PreviousVolume)
				{
					previousSession.Volume = message.PreviousVolume;
				}
				if (message.DeletePreviousOpenInterest || 0u != message.PreviousOpenInterest)
				{
					previousSession.OpenInterest = message.PreviousOpenInterest;
				}
				// The previous price is written in two places: as the current session's Previous
				// and as the previous session's Last.
				if (message.DeletePrevious || 0f != message.Previous)
				{
					currentSession.Previous = message.Previous;
					previousSession.Last = message.Previous;
				}
			}
			return result;
		}
		/// <summary>
		/// Applies a trade. On the current day it sets Last and LastSize and adds TradeSize to
		/// Volume. On the previous day it does the same on the previous session and copies that
		/// Last into the current session's Previous. Trades for any other day are ignored but still
		/// return true, so NewQuote is raised and cumulative volume is still updated.
		/// </summary>
		private bool ProcessMessage27(Quote quote, Parser.Message27 message)
		{
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = '\0';
			quote.Modifier = '\0';
			quote.Exchange = message.Exchange;
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			bool hasExchangeTimestamp = message.Timestamp != DateTime.MinValue;
			DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)message.Delay) : _timestamp;
			DateTime timestamp = this.AdjustTimestamp(hasExchangeTimestamp ? message.Timestamp : delayedTimestamp, message.Symbol, hasExchangeTimestamp);
			Session currentSession = quote.Sessions["combined"];
			Session previousSession = quote.Sessions["previous"];
			if (currentSession != null && (0 == currentSession.Day || 0 == this.SessionDayCompare(currentSession.Day, message.Day)))
			{
				if (0 == currentSession.Day)
				{
					currentSession.Day = message.Day;
				}
				currentSession.TradeSession = message.Session.ToString();
				quote.Timestamp = timestamp;
				currentSession.Timestamp = timestamp;
				// Outside session 'T', if Close1 is still 0, the prior Last is saved into Close1
				// before it is overwritten. Session 'T' trades never touch Close1.
				if ('T' == message.Session)
				{
					currentSession.Last = message.Trade;
					currentSession.LastSize = message.TradeSize;
					currentSession.Volume += message.TradeSize;
				}
				else
				{
					if (0f == currentSession.Close1)
					{
						currentSession.Close1 = currentSession.Last;
					}
					currentSession.Last = message.Trade;
					currentSession.LastSize = message.TradeSize;
					currentSession.Volume += message.TradeSize;
				}
				if (hasExchangeTimestamp)
				{
					currentSession.VolumeTimestamp = message.Timestamp;
				}
			}
			else
			{
				if (previousSession != null && (0 == previousSession.Day || 0 == this.SessionDayCompare(previousSession.Day, message.Day)))
				{
					if (0 == previousSession.Day)
					{
						previousSession.Day = message.Day;
					}
					previousSession.TradeSession = message.Session.ToString();
					previousSession.Timestamp = timestamp;
					previousSession.Last = message.Trade;
					if (currentSession != null)
					{
						currentSession.Previous = previousSession.Last;
					}
					previousSession.LastSize = message.TradeSize;
					previousSession.Volume += message.TradeSize;
				}
			}
			return result;
		}
		/// <summary>
		/// Applies a bid/ask update, on the current day only. Each side is written, price and size
		/// together, when its price is usable (nonzero, not NaN, not float.MinValue) or its size is
		/// above 0. For example, Ask 0 with AskSize 0 leaves the ask alone, while Ask 0 with
		/// AskSize 10 writes both.
		/// </summary>
		private bool ProcessMessage28(Quote quote, Parser.Message28 message)
		{
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = '\0';
			quote.Modifier = '\0';
			quote.Exchange = message.Exchange;
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			bool hasExchangeTimestamp = message.Timestamp != DateTime.MinValue;
			DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)message.Delay) : _timestamp;
			DateTime timestamp = this.AdjustTimestamp(hasExchangeTimestamp ? message.Timestamp : delayedTimestamp, message.Symbol, hasExchangeTimestamp);
			Session currentSession = quote.Sessions["combined"];
			if (currentSession != null && (0 == currentSession.Day || 0 == this.SessionDayCompare(currentSession.Day, message.Day)))
			{
				if (0 == currentSession.Day)
				{
					currentSession.Day = message.Day;
				}
				currentSession.TradeSession = message.Session.ToString();
				quote.Timestamp = timestamp;
				currentSession.Timestamp = timestamp;
				if ((0f != message.Ask && !float.IsNaN(message.Ask) && float.MinValue != message.Ask) || 0u < message.AskSize)
				{
					quote.Ask = message.Ask;
					quote.AskSize = message.AskSize;
				}
				if ((0f != message.Bid && !float.IsNaN(message.Bid) && float.MinValue != message.Bid) || 0u < message.BidSize)
				{
					quote.Bid = message.Bid;
					quote.BidSize = message.BidSize;
				}
			}
			return result;
		}
		/// <summary>
		/// Applies a combined trade and quote snapshot. Unlike Message27, Volume is replaced with
		/// the message's total, not added to. The quote's bid and ask are written on the
		/// current-day route only, without the checks used in ProcessMessage28.
		/// </summary>
		private bool ProcessMessage2A(Quote quote, Parser.Message2A message)
		{
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = '\0';
			quote.Modifier = '\0';
			quote.Exchange = message.Exchange;
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			bool hasExchangeTimestamp = message.Timestamp != DateTime.MinValue;
			DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)message.Delay) : _timestamp;
			DateTime timestamp = this.AdjustTimestamp(hasExchangeTimestamp ? message.Timestamp : delayedTimestamp, message.Symbol, hasExchangeTimestamp);
			Session currentSession = quote.Sessions["combined"];
			Session previousSession = quote.Sessions["previous"];
			if (currentSession != null && (0 == currentSession.Day || 0 == this.SessionDayCompare(currentSession.Day, message.Day)))
			{
				if (0 == currentSession.Day)
				{
					currentSession.Day = message.Day;
				}
				currentSession.TradeSession = message.Session.ToString();
				quote.Timestamp = timestamp;
				quote.Ask = message.Ask;
				quote.AskSize = message.AskSize;
				quote.Bid = message.Bid;
				quote.BidSize = message.BidSize;
				currentSession.Timestamp = timestamp;
				currentSession.Last = message.Trade;
				currentSession.LastSize = message.TradeSize;
				currentSession.Volume = message.Volume;
			}
			else
			{
				if (previousSession != null && (0 == previousSession.Day || 0 == this.SessionDayCompare(previousSession.Day, message.Day)))
				{
					if (0 == previousSession.Day)
					{
						previousSession.Day = message.Day;
					}
					previousSession.TradeSession = message.Session.ToString();
					previousSession.Timestamp = timestamp;
					previousSession.Last = message.Trade;
					if (currentSession != null)
					{
						currentSession.Previous = previousSession.Last;
					}
					previousSession.LastSize = message.TradeSize;
					previousSession.Volume = message.Volume;
				}
			}
			return result;
		}
		/// <summary>
		/// Replaces both sides of the book with copies of the message arrays, then restores levels
		/// the message leaves empty. At each level, a new size of 0 where the old book had a
		/// nonzero price brings back the old price and size. For example, old asks 10.5x3 and
		/// 10.6x4 followed by new asks 10.5x5 and 0x0 keep 10.6x4 at the second level. A null side
		/// in the message clears that side. The method always returns true.
		/// </summary>
		private bool ProcessMessage3B(BookQuote bookQuote, Parser.Message3B message)
		{
			bool result = false;
			if (0 == bookQuote.Unitcode)
			{
				bookQuote.Unitcode = message.Basecode;
			}
			bool hasExchangeTimestamp = message.Timestamp != DateTime.MinValue;
			DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)message.Delay) : _timestamp;
			DateTime timestamp = this.AdjustTimestamp(hasExchangeTimestamp ? message.Timestamp : delayedTimestamp, message.Symbol, hasExchangeTimestamp);
			bookQuote.Timestamp = timestamp;
			bookQuote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			float[] askPrices = bookQuote.AskPrices;
			uint[] askSizes = bookQuote.AskSizes;
			bookQuote.AskPrices = ((message.AskPrices != null) ? ((float[])message.AskPrices.Clone()) : null);
			bookQuote.AskSizes = ((message.AskSizes != null) ? ((uint[])message.AskSizes.Clone()) : null);
			// The merge needs both the old and the new arrays. If any of them is null, the new
			// arrays stand as they are.
			if (bookQuote.AskPrices != null && bookQuote.AskSizes != null && askPrices != null && askSizes != null)
			{
				for (ushort index = 0; index < bookQuote.AskSizes.Length; index += 1)
				{
					if (index >= message.AskSizes.Length)
					{
						break;
					}
					if (0u == bookQuote.AskSizes[index] && 0f != askPrices[index])
					{
						bookQuote.AskSizes[index] = askSizes[index];
						bookQuote.AskPrices[index] = askPrices[index];
					}
				}
			}
			float[] bidPrices = bookQuote.BidPrices;
			uint[] bidSizes = bookQuote.BidSizes;
			bookQuote.BidPrices = ((message.BidPrices != null) ? ((float[])message.BidPrices.Clone()) : null);
			bookQuote.BidSizes = ((message.BidSizes != null) ? ((uint[])message.BidSizes.Clone()) : null);
			if (bookQuote.BidPrices != null && bookQuote.BidSizes != null && bidPrices != null && bidSizes != null)
			{
				for (ushort index = 0; index < bookQuote.BidSizes.Length; index += 1)
				{
					if (index >= message.BidSizes.Length)
					{
						break;
					}
					if (0u == bookQuote.BidSizes[index] && 0f != bidPrices[index])
					{
						bookQuote.BidSizes[index] = bidSizes[index];
						bookQuote.BidPrices[index] = bidPrices[index];
					}
				}
			}
			result = true;
			return result;
		}
		/// <summary>
		/// Replaces the whole book with copies of the message arrays, so no level from the previous
		/// book survives. The book is stamped with the feed clock after the non-exchange hour
		/// correction.
		/// </summary>
		private bool ProcessMessageBook(BookQuote bookQuote, Parser.MessageBook message)
		{
			bool result = true;
			if (0 == bookQuote.Unitcode)
			{
				bookQuote.Unitcode = message.Basecode;
			}
			bookQuote.Timestamp = this.AdjustTimestamp(_timestamp, message.Symbol, false);
			bookQuote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			bookQuote.AskPrices = (float[])message.AskPrices.Clone();
			bookQuote.AskSizes = (uint[])message.AskSizes.Clone();
			bookQuote.BidPrices = (float[])message.BidPrices.Clone();
			bookQuote.BidSizes = (uint[])message.BidSizes.Clone();
			return result;
		}
		/// <summary>
		/// Copies the summary fields and the raw message. The price and volume arrays are replaced
		/// only when Count is above 0, so an empty message keeps the previous arrays.
		/// </summary>
		private bool ProcessMessageVolume(CumulativeVolume volume, Parser.MessageVolume message)
		{
			bool result = true;
			if (0 == volume.Unitcode)
			{
				volume.Unitcode = message.Basecode;
			}
			volume.Source = (byte[])message.Stream.Buffer.Clone();
			volume.Last = message.Last;
			volume.LastSize = message.LastSize;
			volume.LastVolume = message.LastVolume;
			volume.Increment = message.Increment;
			volume.Date = message.Date;
			if (0u < message.Count)
			{
				volume.SetValues(message.Prices, message.Volumes);
			}
			return result;
		}
		/// <summary>
		/// Applies a full snapshot: permission from the subrecord ('R', 'S' or 'I', anything else
		/// unknown), the quote's bid and ask, and both sessions' values. Unlike Message21, zeros in
		/// the message overwrite stored values. All timestamps go through the non-exchange branch
		/// of AdjustTimestamp.
		/// </summary>
		private bool ProcessMessageRefresh(Quote quote, Parser.MessageRefresh message)
		{
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = '\0';
			quote.Modifier = '\0';
			quote.Exchange = message.Exchange;
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			Session currentSession = quote.Sessions["combined"];
			Session previousSession = quote.Sessions["previous"];
			switch (message.Subrecord)
			{
			case 'R':
				quote.Permission = Permission.RealTime;
				break;
			case 'S':
				quote.Permission = Permission.RealTimeSnapshot;
				break;
			case 'I':
				quote.Permission = Permission.Delayed;
				break;
			default:
				quote.Permission = Permission.Unknown;
				break;
			}
			quote.Ask = message.Ask;
			quote.AskSize = message.AskSize;
			quote.Bid = message.Bid;
			quote.BidSize = message.BidSize;
			quote.Timestamp = this.AdjustTimestamp(message.Timestamp, message.Symbol, false);
			if (currentSession != null)
			{
				currentSession.Timestamp = this.AdjustTimestamp(message.Timestamp, message.Symbol, false);
				currentSession.Open1 = message.Open;
				if (0f != currentSession.Open1)
				{
					currentSession.SetFlag(SessionFlags.Session, ' ');
				}
				currentSession.High = message.High;
				currentSession.Low = message.Low;
				currentSession.Volume = message.Volume;
				// When Last_t is nonzero, it becomes Last, the message's Last is stored as Close1,
				// and the Last flag is set to 'c'. Otherwise the message's Last is used directly.
				if (0f != message.Last_t)
				{
					currentSession.Last = message.Last_t;
					currentSession.Close1 = message.Last;
					currentSession.SetFlag(SessionFlags.Last, 'c');
				}
				else
				{
					currentSession.Last = message.Last;
				}
				currentSession.Previous = message.Previous;
			}
			if (previousSession != null)
			{
				previousSession.Timestamp = this.AdjustTimestamp(message.Timestamp, message.Symbol, false);
				previousSession.OpenInterest = message.OpenInterest;
				previousSession.Volume = message.YVolume;
				previousSession.Last = message.Previous;
			}
			return result;
		}
		/// <summary>
		/// Works like ProcessMessageRefresh, but the message carries one block per session. Each
		/// cached session is overwritten from the message block of the same name when both exist,
		/// Day included. The Last flag comes straight from message.Flags. Timestamps go through
		/// DeadjustTimestamp, which applies only the exchange-side correction.
		/// </summary>
		private bool ProcessMessageRefresh2(Quote quote, Parser.MessageRefresh2 message)
		{
			bool result = true;
			quote.Record = message.Record;
			quote.Subrecord = message.Subrecord;
			if (0 == quote.Unitcode)
			{
				quote.Unitcode = message.Basecode;
			}
			quote.Element = '\0';
			quote.Modifier = '\0';
			quote.Exchange = message.Exchange;
			quote.Source = ((message.Stream != null) ? ((byte[])message.Stream.Buffer.Clone()) : null);
			Session currentSession = quote.Sessions["combined"];
			Session previousSession = quote.Sessions["previous"];
			char subrecord = message.Subrecord;
			switch (subrecord)
			{
			case 'R':
				quote.Permission = Permission.RealTime;
				break;
			case 'S':
				quote.Permission = Permission.RealTimeSnapshot;
				break;
			case 'I':
				quote.Permission = Permission.Delayed;
				break;
			default:
				quote.Permission = Permission.Unknown;
				break;
			}
			quote.Ask = message.Ask;
			quote.AskSize = message.AskSize;
			quote.Bid = message.Bid;
			quote.BidSize = message.BidSize;
			quote.Timestamp = this.DeadjustTimestamp(message.Timestamp, message.Symbol);
			if (currentSession != null && message.Sessions.ContainsKey("combined"))
			{
				Parser.MessageSession messageSession = message.Sessions["combined"];
				if (messageSession != null)
				{
					currentSession.Day = messageSession.Day;
					currentSession.TradeSession = messageSession.Session.ToString();
					currentSession.Timestamp = this.DeadjustTimestamp(messageSession.Timestamp, message.Symbol);
					currentSession.Open1 = messageSession.Open;
					if (0f != currentSession.Open1)
					{
						currentSession.SetFlag(SessionFlags.Session, ' ');
					}
					currentSession.Open2 = messageSession.Open2;
					currentSession.High = messageSession.High;
					currentSession.Low = messageSession.Low;
					currentSession.Last = messageSession.Last;
					currentSession.LastSize = messageSession.TradeSize;
					currentSession.Volume = messageSession.Volume;
					currentSession.Close1 = messageSession.Close;
					currentSession.Close2 = messageSession.Close2;
					currentSession.Previous = messageSession.Previous;
					if (0f != message.Last_t)
					{
						currentSession.Last = message.Last_t;
					}
					currentSession.SetFlag(SessionFlags.Last, (char)message.Flags);
				}
			}
			if (previousSession != null && message.Sessions.ContainsKey("previous"))
			{
				Parser.MessageSession previousMessageSession = message.Sessions["previous"];
				if (previousMessageSession != null)
				{
					previousSession.Day = previousMessageSession.Day;
					previousSession.TradeSession = previousMessageSession.Session.ToString();
					previousSession.Timestamp = this.DeadjustTimestamp(previousMessageSession.Timestamp, message.Symbol);
					previousSession.OpenInterest = previousMessageSession.OpenInterest;
					previousSession.Volume = previousMessageSession.Volume;
					previousSession.Last = previousMessageSession.Last;
					previousSession.Previous = previousMessageSession.Previous;
					previousSession.LastSize = previousMessageSession.TradeSize;
					previousSession.Open1 = previousMessageSession.Open;
					previousSession.Open2 = previousMessageSession.Open2;
					previousSession.High = previousMessageSession.High;
					previousSession.Low = previousMessageSession.Low;
					previousSession.Close1 = previousMessageSession.Close;
					previousSession.Close2 = previousMessageSession.Close2;
				}
			}
			return result;
		}
		/// <summary>
		/// Compares two day numbers that wrap around: it returns 1 when newDay is later, -1 when
		/// earlier and 0 when equal. newDay counts as later when it is ahead by 1 to 8, or behind
		/// by more than 20, which covers a wrap. For example, current 5 and new 9 give 1; current
		/// 30 and new 2 give 1 (a difference of 28); current 9 and new 5 give -1; current 5 and new
		/// 15 give -1 (ahead by 10).
		/// </summary>
		private short SessionDayCompare(ushort currentDay, ushort newDay)
		{
			short result = 0;
			if (currentDay == newDay)
			{
				result = 0;
			}
			else
			{
				if ((newDay > currentDay && (ushort)(newDay - currentDay) <= 8) || (newDay < currentDay && (ushort)(currentDay - newDay) > 20))
				{
					result = 1;
				}
				else
				{
					result = -1;
				}
			}
			return result;
		}
		/// <summary>
		/// Behaves like the exchange branch of AdjustTimestamp. When TimestampCorrectionEnabled is
		/// off and a time is present, equity symbols move back one hour; otherwise the value passes
		/// through. The symbol is parsed only on that path.
		/// </summary>
		private DateTime DeadjustTimestamp(DateTime timestamp, string symbol)
		{
			DateTime result = timestamp;
			if (!Connection.TimestampCorrectionEnabled && DateTime.MinValue != timestamp)
			{
				Symbol parsedSymbol = new Symbol(symbol);
				if (parsedSymbol.IsEquity)
				{
					result = timestamp.AddHours(-1.0);
				}
			}
			return result;
		}
		/// <summary>
		/// Applies a one-hour equity correction in opposite directions depending on the source.
		/// Clock-derived times move forward an hour for equities when TimestampCorrectionEnabled is
		/// set. Exchange times move back an hour for equities when it is not set. For example, an
		/// exchange stamp of 09:30 becomes 08:30 with correction off, while a clock time of 09:30
		/// becomes 10:30 with correction on. Non-equity symbols are never shifted.
		/// </summary>
		private DateTime AdjustTimestamp(DateTime timestamp, string symbol, bool fromExchange)
		{
			DateTime result = timestamp;
			if (!fromExchange)
			{
				if (Connection.TimestampCorrectionEnabled)
				{
					Symbol parsedSymbol = new Symbol(symbol);
					if (parsedSymbol.IsEquity)
					{
						result = timestamp.AddHours(1.0);
					}
				}
			}
			else
			{
				if (!Connection.TimestampCorrectionEnabled && DateTime.MinValue != timestamp)
				{
					Symbol parsedSymbol = new Symbol(symbol);
					if (parsedSymbol.IsEquity)
					{
						result = timestamp.AddHours(-1.0);
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Builds a quote with an empty 'combined' session flagged 'p' and an empty 'previous'
		/// session. Both are stamped with the delayed and corrected feed clock, and the quote
		/// replaces any cached quote for the symbol. On any exception it traces when TraceErrors is
		/// set and returns null, which makes the caller skip the message.
		/// </summary>
		private Quote CreateNewQuote(string symbol, char delay)
		{
			Quote quote = null;
			try
			{
				quote = new Quote();
				DateTime delayedTimestamp = (Connection.TimestampDelayEnabled && _timestamp != DateTime.MinValue) ? _timestamp.AddMinutes(-(byte)delay) : _timestamp;
				DateTime timestamp = this.AdjustTimestamp(delayedTimestamp, symbol, false);
				quote.Symbol = symbol;
				quote.Timestamp = timestamp;
				Session currentSession = new Session();
				currentSession.SetFlag(SessionFlags.Session, 'p');
				currentSession.Timestamp = timestamp;
				Session previousSession = new Session();
				previousSession.Timestamp = timestamp;
				quote.AddSession("combined", currentSession);
				quote.AddSession("previous", previousSession);
				if (_quotes.ContainsKey(quote.Symbol))
				{
					_quotes[quote.Symbol] = quote;
				}
				else
				{
					_quotes.Add(quote.Symbol, quote);
				}
			}
			catch (Exception ex)
			{
				quote = null;
				if (Connection.TraceErrors)
				{
					Trace.TraceError("Error creating new quote object for symbol '{0}': {1}", symbol, ex.Message);
				}
			}
			return quote;
		}
		/// <summary>
		/// Creates an empty BookQuote and stores it under the symbol, replacing any existing one.
		/// If that fails, it traces the error and returns null.
		/// </summary>
		private BookQuote CreateNewBookQuote(string symbol)
		{
			BookQuote bookQuote = null;
			try
			{
				bookQuote = new BookQuote();
				bookQuote.Symbol = symbol;
				if (_bookQuotes.ContainsKey(bookQuote.Symbol))
				{
					_bookQuotes[bookQuote.Symbol] = bookQuote;
				}
				else
				{
					_bookQuotes.Add(bookQuote.Symbol, bookQuote);
				}
			}
			catch (Exception ex)
			{
				bookQuote = null;
				if (Connection.TraceErrors)
				{
					Trace.TraceError("Error creating new book quote object for symbol '{0}': {1}", symbol, ex.Message);
				}
			}
			return bookQuote;
		}
		/// <summary>
		/// Follows the same pattern for CumulativeVolume: an empty object is stored under the
		/// symbol, and null is returned on failure.
		/// </summary>
		private CumulativeVolume CreateNewCumulativeVolume(string symbol)
		{
			CumulativeVolume cumulativeVolume = null;
			try
			{
				cumulativeVolume = new CumulativeVolume();
				cumulativeVolume.Symbol = symbol;
				if (_cumulativeVolumes.ContainsKey(cumulativeVolume.Symbol))
				{
					_cumulativeVolumes[cumulativeVolume.Symbol] = cumulativeVolume;
				}
				else
				{
					_cumulativeVolumes.Add(cumulativeVolume.Symbol, cumulativeVolume);
				}
			}
			catch (Exception ex)
			{
				cumulativeVolume = null;
				if (Connection.TraceErrors)
				{
					Trace.TraceError("Error creating new cumulative volume object for symbol '{0}': {1}", symbol, ex.Message);
				}
			}
			return cumulativeVolume;
		}
		/// <summary>
		/// Returns the cached quote, or null. A null symbol makes ContainsKey throw
		/// ArgumentNullException. That is caught and treated as not found, with a trace only when
		/// TraceInfo is set.
		/// </summary>
		private Quote FindQuote(string symbol)
		{
			Quote result = null;
			try
			{
				result = (_quotes.ContainsKey(symbol) ? _quotes[symbol] : null);
			}
			catch
			{
				result = null;
				if (Connection.TraceInfo)
				{
					Trace.TraceInformation("Quote for symbol '{0}' not found.", symbol);
				}
			}
			return result;
		}
		/// <summary>
		/// Uses the same lookup and error handling for book quotes. A miss returns null, so
		/// ProcessBookQuoteMessage can create a new book.
		/// </summary>
		private BookQuote FindBookQuote(string symbol)
		{
			BookQuote result = null;
			try
			{
				result = (_bookQuotes.ContainsKey(symbol) ? _bookQuotes[symbol] : null);
			}
			catch
			{
				result = null;
				if (Connection.TraceInfo)
				{
					Trace.TraceInformation("Book quote for symbol '{0}' not found.", symbol);
				}
			}
			return result;
		}
		/// <summary>
		/// Uses the same lookup for cumulative volumes. Trade handling and rollover in
		/// ProcessQuoteMessage also call it, and a miss there simply skips the volume update.
		/// </summary>
		private CumulativeVolume FindCumulativeVolume(string symbol)
		{
			CumulativeVolume result = null;
			try
			{
				result = (_cumulativeVolumes.ContainsKey(symbol) ? _cumulativeVolumes[symbol] : null);
			}
			catch
			{
				result = null;
				if (Connection.TraceInfo)
				{
					Trace.TraceInformation("Cumulative volume for symbol '{0}' not found.", symbol);
				}
			}
			return result;
		}
	}
}
