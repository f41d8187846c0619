namespace velroria
{
	/// <summary>
	/// Symbol list interface for interacting with the feed client
	/// </summary>
	internal interface ISymbolList
	{
		/// <summary>
		/// Whether any changes have been made to the list since last use
		/// </summary>
		bool HasChanged { get; set; }
		/// <summary>
		/// True if the list holds no symbols
		/// </summary>
		bool IsEmpty { get; }
		/// <summary>
		/// Request string of the list
		/// </summary>
		string Symbols { get; set; }
		/// <summary>
		/// Apply a new list to the current list
		/// </summary>
		string ApplyNewList(ISymbolList newList, bool discardChanges);
		/// <summary>
		/// Command string of the changes
		/// </summary>
		string Changes { get; }
		/// <summary>
		/// Test for a symbol in the list
		/// </summary>
		bool ContainsSymbol(string symbol);
	}
}
