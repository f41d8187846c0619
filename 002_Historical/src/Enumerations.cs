using System;

namespace velroria
{
	/// <summary>
	/// Indicates whether the snapshot is a Filtered (0) Unfiltered (1) or Raw (2) view of Bids and Asks.
	/// </summary>
	public enum Filter
	{
		/// <summary>
		/// Typical viewing mode, snapshot view of bids and asks.
		/// </summary>
		Filtered = 0,
		/// <summary>
		/// Broader set of market data is returned, some of which may be implausible.
		/// </summary>
		Unfiltered = 1,
		/// <summary>
		/// Market book displayed in an Best Bid and Offer (BBO) view.
		/// </summary>
		/// <remarks>
		/// All market data will be updated and a typical book is only 5 entries long.
		/// </remarks>
		Raw = 2,
		/// <summary>
		/// No market data wanted, the client is unregistered from the connection.
		/// </summary>
		NoFilter = 3
	}

	/// <summary>
	/// The permissions flags for a given symbol to indicate displayable data type.
	/// </summary>
	public enum Permission
	{
		/// <summary>Not set yet</summary>
        Unknown,

		/// <summary>Flow level real-time data, best bid and offer updates</summary>
        RealTime,

		/// <summary>Real-time data snapshot</summary>
		RealTimeSnapshot,

        /// <summary>15 minute (or more) delayed data</summary>
        Delayed
	}

	/// <summary>
	/// A 32-bit enumerated value corresponding to a fraction used to display quotations.
	/// </summary>
	public enum NumericFormat
	{
		/// <summary>Number of fractional digits determined by the basecode and individual symbol</summary>
		Default = 0,
		/// <summary>The fraction component of the integer value represents a decimal fraction of the base instrument value</summary>
		Decimal,
		/// <summary>The fraction component of the integer value represents a true fractional value of the base</summary>
		Fraction,
		/// <summary>No fraction component, only the integer is used</summary>
		Integer,
		/// <summary>The base instrument is 100, numeric format is 1/100</summary>
		Subfraction,
		/// <summary>-1 value</summary>
		IntegerSubfraction
	}

	/// <summary>
	/// Session collection indexer type
	/// </summary>
	public enum Sessions
	{
		/// <summary>Elapsed opening, high, low, last/close, last/close values through current session</summary>
		Combined = 0,
		/// <summary>Elapsed, high, low, last/close values through current session</summary>
		Previous,
	}

	/// <summary>
	/// Session name flag index
	/// </summary>
	public enum SessionFlags
	{
		/// <summary>Illegal condition</summary>
		None,
		/// <summary>Session name</summary>
		Session,
		/// <summary>Opening value of session</summary>
		Open,
		/// <summary>Highest value of session</summary>
		High,
		/// <summary>Lowest value of session</summary>
		Low,
		/// <summary>Last or closing value of session</summary>
		Last
	}
}
