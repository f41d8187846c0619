namespace velroria.HistoricalData
{
	/// <summary>
	/// Historical data volume flag
	/// </summary>
	public enum Volume
	{
		/// <summary>Return volume as contracts</summary>
		Contract = 1,
		/// <summary>Return volume as total</summary>
		Total = 2
	}
}
