namespace velroria
{
	/// <summary>
	/// Accessor to the update flags of a session
	/// </summary>
	public interface ISessionFlags
	{
		/// <summary>
		/// Flag value indexed by flag type
		/// </summary>
		char this[SessionFlags flag] { get; }
	}
}
