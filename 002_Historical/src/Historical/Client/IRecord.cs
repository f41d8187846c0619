using System;

namespace velroria.Historical.Client
{
	/// <summary>
	/// Quote or event messages are transmitted in fixed with binary formats
	/// </summary>
	/// <remarks>
	/// Refer to the High Speed interface documentation for details.
	/// </remarks>
	public interface IRecord : IFieldCollection
	{
		/// <summary>
		/// The date and time this record was timestamped
		/// </summary>
		DateTime Timestamp { get; }
		/// <summary>
		/// The day of the month 
		/// </summary>
		byte Day { get; }
	}
}
