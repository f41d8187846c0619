namespace velroria.Historical.Client
{
	/// <summary>
	/// Units used to size a batch of historical data
	/// </summary>
	public enum BatchUnits
	{
		/// <summary>Number of records</summary>
		Records,
		/// <summary>Seconds</summary>
		Seconds,
		/// <summary>Minutes</summary>
		Minutes,
		/// <summary>Hours</summary>
		Hours,
		/// <summary>Days</summary>
		Days
	}
}
