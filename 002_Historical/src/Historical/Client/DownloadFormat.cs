namespace velroria.Historical.Client
{
	/// <summary>
	/// Historical download data format
	/// </summary>
	public enum DownloadFormat
	{
		/// <summary>Comma separated</summary>
		Csv,
		/// <summary>XML</summary>
		Xml
	}
}
