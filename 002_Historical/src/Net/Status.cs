namespace velroria.Net
{
	/// <summary>
	/// Status of the feed client connection
	/// </summary>
	public enum Status
	{
		/// <summary>Default mode, not connected</summary>
		Disconnected = 0,
		/// <summary>Connected</summary>
		Connected = 1,
		/// <summary>Actively making connection</summary>
		Connecting = 2,
		/// <summary>Actively disconnecting</summary>
		Disconnecting = 3,
		/// <summary>Retry mode</summary>
		Retrying = 4,
		/// <summary>Permanent error, should check log messages</summary>
		Error = 5,
	}
}
