namespace velroria.Historical.Client
{
	/// <summary>
	/// Accessor to the record fields collection
	/// </summary>
	public interface IFieldCollection : System.Collections.IEnumerable
	{
		#region Member properties

		/// <summary>
		/// Indexer to the record fields collection by field name
		/// </summary>
		object this[string field] { get; }
		/// <summary>
		/// A list of the field names in the collection
		/// </summary>
		string[] FieldNames { get; }

		#endregion
	}
}
