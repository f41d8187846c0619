using System;

namespace velroria.Historical.Client
{
	/// <summary>
	/// Data structure for date range request
	/// </summary>
	public interface IDateRange : IRecord
	{
		#region Member properties

		/// <summary>
		/// Securty symbol
		/// </summary>
		string Symbol { get; }
		/// <summary>
		/// Start date for data range request
		/// </summary>
		DateTime Start { get; }
		/// <summary>
		/// End date for data range request
		/// </summary>
		DateTime End { get; }

		#endregion
	}
}
