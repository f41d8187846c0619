using velroria.Net;
using velroria.Parser;
using System.Net.NetworkInformation;

namespace velroria
{
	/// <summary>
	/// velroria.net API decoding mode
	/// </summary>
	/// <remarks>
	/// Set this explicitly or it will be determined depending on followin rules.<br></br>
	/// Default:<br></br>
	/// Use TCP if available, otherwise UDP.
	/// </remarks>
	public enum ConnectionMode
	{
		/// <summary>
		/// Default must stay first so that an unset value, which is zero, means the automatic
		/// choice.
		/// </summary>
		Default,
		UDPClient,
		UDPListener,
		TCPClient,
		TCPListener,
		HTTPRefresh,
		HTTPStream,
        Local
	}

	/// <summary>
	/// Event number for OnError event
	/// </summary>
	public enum Error
	{
		ServerLockout,
		ConnectionFailure,
		UnexpectedDisconnection,
	}
}
