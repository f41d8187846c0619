namespace velroria.Historical.Client
{
	/// <summary>
	/// Data structure for reading historical minute data
	/// </summary>
	public interface IIntradayRecord : IRecord
	{
		#region IIntradayRecord extensions

		/// <summary>
		/// Symbol for the quote
		/// </summary>
		string Symbol { get; }
		/// <summary>
		/// Open quote
		/// </summary>
		float Open { get; }
		/// <summary>
		/// High quote
		/// </summary>
		float High { get; }
		/// <summary>
		/// Low quote
		/// </summary>
		float Low { get; }
		/// <summary>
		/// Close quote
		/// </summary>
		float Close { get; }
		/// <summary>
		/// Volume if symbol has volume, otherwise zero
		/// </summary>
		int Volume { get; }
		/// <summary>
		/// Volume as 64 bit if symbol has volume, otherwise zero
		/// </summary>
		long Volume64 { get; }

		#endregion
	}
}
