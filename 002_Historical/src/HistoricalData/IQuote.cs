using System;

namespace velroria.HistoricalData
{
	/// <summary>
	/// Historical data structure accessor interface
	/// </summary>
	public interface IQuote
	{
		#region Member properties

		/// <summary>
		/// Symbol value of quote
		/// </summary>
		string Symbol { get; }
		/// <summary>
		/// Date of quote
		/// </summary>
		DateTime Date { get; }
		/// <summary>
		/// Open value of quote
		/// </summary>
		float Open { get; }
		/// <summary>
		/// High value of quote
		/// </summary>
		float High { get; }
		/// <summary>
		/// Low value of quote
		/// </summary>
		float Low { get; }
		/// <summary>
		/// Close value of quote
		/// </summary>
		float Close { get; }
		/// <summary>
		/// Volume value of quote, if zero then field not in collection
		/// </summary>
		int Volume { get; }
		/// <summary>
		/// Open interest value of quote, if zero then field not in collection
		/// </summary>
		int OpenInterest { get; }

		#endregion
	}
}
