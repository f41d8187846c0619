namespace velroria.Historical.Client
{
	/// <summary>
	/// Status of historical request
	/// </summary>
	public enum RequestStatus
	{
		/// <summary>
		/// Unclaimed key
		/// </summary>
		Idle,
		/// <summary>
		/// Key has been claimed
		/// </summary>
		Started,
		/// <summary>
		/// All variables are set
		/// </summary>
		Prepared,
		/// <summary>
		/// Worker thread is doing work
		/// </summary>
		Executing,
		/// <summary>
		/// Transmission of response
		/// </summary>
		Receiving,
		/// <summary>
		/// Response has been received
		/// </summary>
		ResponseComplete,
		/// <summary>
		/// Result is valid
		/// </summary>
		Successful,
		/// <summary>
		/// Request is being cancled
		/// </summary>
		Canceling,
		/// <summary>
		/// Request has been canceled
		/// </summary>
		Canceled,
		/// <summary>
		/// Error occurred, see error info
		/// </summary>
		Error
	}
}
