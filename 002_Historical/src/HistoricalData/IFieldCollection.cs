using System.Collections;

namespace velroria.HistoricalData
{
	/// <summary>
	/// Historical data field accessor interface
	/// </summary>
	public interface IFieldCollection : IEnumerable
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
