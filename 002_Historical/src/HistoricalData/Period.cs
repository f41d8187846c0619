namespace velroria.HistoricalData
{
	/// <summary>
	/// Historical data consumer periodocity
	/// </summary>
	public enum Period
	{
		/// <summary>Tick data, used to update objects internal to the object</summary>
		Tick,
		/// <summary>Minute data, one record per minute</summary>
		Minute,
		/// <summary>One record per day</summary>
		Daily,
		/// <summary>One record per day</summary>
		DailyNearest,
		/// <summary>One record per day</summary>
		DailyContinue,
		/// <summary>One record per week</summary>
		Weekly,
		/// <summary>One record per week</summary>
		WeeklyNearest,
		/// <summary>One record per week</summary>
		WeeklyContinue,
		/// <summary>One record per month</summary>
		Monthly,
		/// <summary>One record per month</summary>
		MonthlyNearest,
		/// <summary>One record per month</summary>
		MonthlyContinue
	}
}
