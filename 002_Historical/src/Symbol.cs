/*
 * Parses a symbol string into root, type, month, year, strike and call/put flags. The constructor
 * and each assignment to Name clear all fields and run ProcessSymbol again. ProcessSymbol tries a
 * future pattern (a trailing digit), then an option pattern (a digit before the final character),
 * and otherwise classifies the symbol by its prefix and shape. Exceptions during parsing are
 * caught and traced, and fields keep whatever was set before the failure.
 */
namespace velroria
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// DDF Symbol class; help to identify and parse DDF symbols.
	/// </summary>
	public class Symbol
	{
		public enum TypeConstants
		{
			Empty = 0,
			Invalid = -1,
			Future = 1,
			FutureOption = 2,
			Forex = 3,
			CommodityCode = 4,
			Equity = 8,
			Stock = 9,
			Index = 10,
			MutualFund = 11,
			MMMutualFund = 12,
			Sector = 13
		}

		protected string _symbol;
		protected string _root;
		protected bool _isCall;
		protected bool _isPut;
		protected char _exchange;
		protected char _month;
		protected ushort _year;
		protected ulong _strike;
		protected TypeConstants _type;

		public Symbol(string name)
		{
			ProcessSymbol(name);
		}

		public string Name
		{
			get { return _symbol; }
			set { ProcessSymbol(value); }
		}

		public TypeConstants Type
		{
			get { return _type; }
		}

		public string Root
		{
			get { return _root; }
		}

		public bool IsCall
		{
			get { return _isCall; }
		}

		public bool IsPut
		{
			get { return _isPut; }
		}

		public char Exchange
		{
			get { return _exchange; }
			set { _exchange = value; }
		}

		public char Month
		{
			get { return _month; }
		}

		public ushort Year
		{
			get { return _year; }
		}

		public ulong Strike
		{
			get { return _strike; }
		}

		public bool IsEquity
		{
			// Equity is the bit with value 8, so Stock, Index, MutualFund, MMMutualFund and Sector
			// (9 to 13) all count. Future, FutureOption, Forex and CommodityCode do not.
			get { return TypeConstants.Equity == (TypeConstants.Equity & _type); }
		}

		public void Clear()
		{
			_symbol = "";
			_root = "";
			_isPut = false;
			_isCall = false;
			_exchange = (char)0;
			_month = (char)0;
			_year = 0;
			_strike = 0;   
			_type = TypeConstants.Empty;
		}
		
		public static bool IsValid(string symbol)
		{
			// Independent of ProcessSymbol. It matches $ followed by one to five capitals, or a
			// capital followed by up to eleven capitals or digits.
			Regex regex = new Regex(@"(^\$[A-Z]{1,5}$)|(^[A-Z]{1}[A-Z0-9]{0,11}$)"); // match stock/indx
			return regex.IsMatch(symbol);
		}

		protected void ProcessSymbol(string symbol)    
		{
			Clear ();

			try
			{
				// The length is checked before trimming, so the limit of 20 includes any
				// surrounding spaces.
				if(null == symbol || 0 == symbol.Length || symbol.Length > 20)
				{
					throw new Exception("invalid symbol");
				}

				symbol = symbol.Trim().ToUpper();
				
				for(int i = 0; i < symbol.Length; i++)
				{
					if(symbol[i] < '\u0020' || symbol[i] >= '\u007f')
					{
						throw new Exception("symbol contains invalid characters");
					}
				}
			
				_symbol = symbol;

				ushort end = (ushort)symbol.Length;
				ushort contMonth = 0;
				uint strikePrice = 0;
				char lastChar = (char)0;
				char secondLastChar = (char)0;
							
				// future symbol
				if(end > 2 && char.IsDigit(symbol[symbol.Length - 1]) && (symbol[0] != '$'))
				{
					// guess it's a future
					contMonth = (ushort)(symbol[end -= 1] - '0');
					// Trailing digits form the year or contract number, read from right to left.
					// Example CLZ12: the last digit gives 2, then 1 adds 10 for 12, and Z stops
					// the loop. The result is month Z, root CL and year 12, with cmOffset at 2.
					ushort cmOffset = 1;
					ushort i = 0;
	
					// process first digit of contmonth
					for(i = 1; i < end - 1; i++)	// begining at second to last character or exchange char
					{
						lastChar = symbol[end - i];

						if(!char.IsDigit(lastChar))
						{
							break;
						}

						contMonth += (ushort)((lastChar - '0') * Math.Pow(10, i));
						cmOffset++;
						// multiply by power
					}
	
					// set symbol length to ignore contract month characters
					end -= (ushort)(i - 1);
	
					// process month (or exchange code if already set as contract month)
					if(end > 1)
					{
						// After this step, end is the index of the month letter, so the root is
						// the text before it.
						secondLastChar = symbol[end -= 1];

						if(end <= 4)
						{
							// For a four-character root that starts with M, the last root
							// character is dropped.
							if(end > 3 && symbol[0] == 'M')
							{
								_root = symbol.Substring(0, end - 1);
							}
							else
							{
								_root = symbol.Substring(0, end);
							}
	
							// Month Y sets the year to 0.
							_year = secondLastChar == 'Y' ? (ushort)0 : contMonth;
							_month = secondLastChar;
							_type = TypeConstants.Future;

							// add missing decade (unless contract month)
							if(cmOffset == 1 && secondLastChar != 'Y')
							{
								// A single year digit gets the current decade added. It moves ten
								// years ahead when that year is already past, or when it is the
								// current year and the month's position in FGHJKMNQUVXZ (1 to 12)
								// is before the current month.
								_year += (ushort)( ((DateTime.Today.Year % 100)/10) * 10);

								if((DateTime.Today.Year % 100) > _year)
								{
									_year += 10;
								}
								else if((DateTime.Today.Year % 100) == _year)
								{
									int m = "FGHJKMNQUVXZ".IndexOf(_month) + 1;
									if(m > 0)
									{
										if(m < DateTime.Today.Month)
										{
											_year += 10;
										}
									}
								}

								// A month from this second set of letters maps to the letter at
								// the same position in the first set and adds ten years, so A
								// becomes F.
								string xchgMonths = "ABCDEILOPRST";
								int j = xchgMonths.IndexOf(_month);
								if(j >= 0 && j < xchgMonths.Length)
								{
									_month = "FGHJKMNQUVXZ"[j];
									_year += 10;
								}
							}
						}
					}
				}
				// futures options
				else if(end > 2 && char.IsDigit(symbol[end - 2]) && (symbol[0] != '$') && (symbol[0] != '-'))
				{
					// From P upward the final letter marks a put, and its distance from P is a
					// year offset; otherwise the distance from C is used. Example ZCZ500C: a call
					// with offset 0, strike 500, month Z, root ZC and the current year.
					bool put = false;
					char sec = (char)0;

					lastChar = symbol[end -= 1];

					if('P' <= lastChar)
					{
						put = true;
						sec = (char)(lastChar - 'P');
					}
					else
					{
						sec = (char)(lastChar - 'C');
					}

					strikePrice = (uint)(symbol[end -= 1] - '0');
					ushort i = 0;

					for(i = 1; i < end - 1; i++)
					{
						lastChar = symbol[end - i];

						if(!char.IsDigit(lastChar))
						{
							break;
						}

						strikePrice += (uint)(lastChar - '0') * (uint)Math.Pow(10, i);
					}

					end -= (ushort)(i-1);

					if(end > 1)
					{
						lastChar = symbol[end -= 1];

						if(end <= 2 || ('|' == lastChar && end <= 6))
						{
							// A | before the strike has the month and one year digit in front of
							// it. In this form the year is that single digit, with no current year
							// added.
							if('|' == lastChar)
							{
								_year = (ushort)(symbol[end -= 1] - '0');
								_month = symbol[end -= 1];

								if(end <= 2)
								{
									_root = symbol.Substring(0, end);
								}
								else
								{
									// If the character two places before the month is a digit, the
									// root leaves out one more character.
									_root = symbol.Substring(0, char.IsDigit(symbol[end - 2]) ? end -1 : end);
								}
							}
							else
							{
								_root = symbol.Substring(0, end);
								_year = (ushort)(DateTime.Now.Year + sec);
								_month = lastChar;
							}

							_strike = strikePrice;
							_isPut = put;
							_isCall = !put;
							_type = TypeConstants.FutureOption;
						}
					}
				}
				else
				{
					bool isnum = false;

					if(symbol[0] != '$' && symbol[0] != '-')
					{
						// Scans for any digit. Symbols starting with $ or - skip the scan and are
						// never counted as numeric.
						for(int i = 0; !isnum && i < symbol.Length; isnum = char.IsDigit(symbol[i]), i++);
					}

					if(!isnum)
					{
						_root = symbol;
						
						if('$' == symbol[0])
						{
							_type = TypeConstants.Index;
						}
						else if('-' == symbol[0])      
						{
							_type = TypeConstants.Sector;
						}
						else if('^' == symbol[0])
						{
							_type = TypeConstants.Forex;
						}
						else if(5 == end && 'X' == symbol[end -1])
						{
							// Five-character symbols ending in X are funds, and XX at the end
							// gives MMMutualFund.
							if('X' == symbol[end - 2])
							{
								_type = TypeConstants.MMMutualFund;
							}
							else
							{
								_type = TypeConstants.MutualFund;
							}
						}
						else
						{
							_type = TypeConstants.Stock;
						}
					}
					else if(!char.IsDigit(symbol[0]) && char.IsDigit(symbol[end - 1]))
					{
						// Only one- or two-character symbols reach this branch, because longer
						// ones ending in a digit took the future branch. So A1 is a CommodityCode
						// and 11 is Invalid.
						_root = _symbol;
						_type = TypeConstants.CommodityCode;
					}
					else
					{
						_type = TypeConstants.Invalid;
					}
				}
			}
			catch(Exception e)
			{
				if(Connection.TraceErrors) 
				{ 
					System.Diagnostics.Trace.TraceError("Error processing symbol '{0}': {1}", symbol != null ? symbol : "NULL", e.Message); 
				}
			}
		}
	}
}
