using System;
using System.Runtime.Serialization;

namespace velroria.Net
{
	/// <summary>
	/// Exception that is thrown when a connection's remote host or local port settings are changed
	/// while still connected.
	/// </summary>
	internal class InvalidConnectionParametersException : Exception
	{
		public InvalidConnectionParametersException()
		{
		}

		public InvalidConnectionParametersException( string message )
			: base( message )
		{
		}

		public InvalidConnectionParametersException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		/// <summary>
		/// Lets serialization rebuild the exception with its message and inner exception intact.
		/// </summary>
		public InvalidConnectionParametersException( SerializationInfo info, StreamingContext context )
			: base( info, context )
		{
		}
	}
}
