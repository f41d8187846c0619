namespace velroria.Historical.Client
{
	/// <summary>
	/// Data structure for historical tick data
	/// </summary>
	public interface ITick : IRecord
	{
		#region Member properties

		/// <summary>
		/// Trade session of the tick
		/// </summary>
		char Session { get; }
		/// <summary>
		/// The tick data value
		/// </summary>
		float Price { get; }
		/// <summary>
		/// The tick data size
		/// </summary>
		int Size { get; }

		#endregion
	}
}
