namespace velroria.Historical.Client
{
	/// <summary>
	/// Sort order of historical records
	/// </summary>
	public enum SortOrder
	{
		/// <summary>No sorting</summary>
		None,
		/// <summary>Oldest record first</summary>
		Ascending,
		/// <summary>Newest record first</summary>
		Descending
	}
}
