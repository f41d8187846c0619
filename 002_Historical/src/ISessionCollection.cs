namespace velroria
{
	/// <summary>
	/// Accessor to a collection of trade sessions
	/// </summary>
	public interface ISessionCollection
	{
		/// <summary>
		/// Session indexed by name
		/// </summary>
		Session this[string session] { get; }
		/// <summary>
		/// Session indexed by session type
		/// </summary>
		Session this[Sessions session] { get; }
		/// <summary>
		/// Names of the sessions in the collection
		/// </summary>
		string[] Names { get; }
	}
}
