namespace velroria.HistoricalData
{
	/// <summary>
	/// Historical data structure property accessor interface
	/// </summary>
	public interface IProperyCollection
	{
		#region Member properties

		/// <summary>
		/// Indexer to the properties of the structure
		/// </summary>
		object this[string property] { get; set; }

		#endregion
	}
}
