namespace velroria.Historical.Client
{
	/// <summary>
	/// Data structure for historical tick data
	/// </summary>
	public interface ITickEx : ITick, IRecord
	{
		#region Member properties

		/// <summary>
		/// Symbol for the quote
		/// </summary>
		string Symbol { get; }

		#endregion
	}
}
