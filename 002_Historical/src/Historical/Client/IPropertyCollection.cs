namespace velroria.Historical.Client
{
	/// <summary>
	/// Property setter interface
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
