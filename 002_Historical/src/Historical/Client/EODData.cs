namespace velroria.Historical.Client
{
	/// <summary>
	/// End of day data periodicity
	/// </summary>
	public enum EODData
	{
		/// <summary>One record per day</summary>
		Daily,
		/// <summary>One record per day, nearest contract</summary>
		DailyNearest,
		/// <summary>One record per day, continuation contract</summary>
		DailyContinue,
		/// <summary>One record per week</summary>
		Weekly,
		/// <summary>One record per week, nearest contract</summary>
		WeeklyNearest,
		/// <summary>One record per week, continuation contract</summary>
		WeeklyContinue,
		/// <summary>One record per month</summary>
		Monthly,
		/// <summary>One record per month, nearest contract</summary>
		MonthlyNearest,
		/// <summary>One record per month, continuation contract</summary>
		MonthlyContinue
	}
}
