using System;

namespace velroria.Historical.Client
{
	/// <summary>
	/// Data structure for historical event data
	/// </summary>
	public interface IEvent : IRecord
	{
		#region Member properties

		/// <summary>
		/// Security symbol
		/// </summary>
		string Symbol { get; }
		/// <summary>
		/// The date of this event
		/// </summary>
		DateTime Date { get; }
		/// <summary>
		/// The type of event, refer to documentation for a list of possible events
		/// </summary>
		string Type { get; }
		/// <summary>
		/// The value of the event, units can be determined by event type
		/// </summary>
		string Value { get; }

		#endregion
	}
}
