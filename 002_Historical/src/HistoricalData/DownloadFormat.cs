namespace velroria.HistoricalData
{
	/// <summary>
	/// Historical download data format
	/// </summary>
	public enum DownloadFormat
	{
		/// <summary>Comma separated decoded in Record object</summary>
		Csv,
		/// <summary>Not used by this object</summary>
		Xml
	}
}
