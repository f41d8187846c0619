using System.Net;
using System.Net.Sockets;

namespace velroria.Net
{
	/// <summary>
	/// This pairs a UDP socket with a remote endpoint. Both are set only in the constructor and
	/// exposed read-only.
	/// </summary>
	internal class UdpState
	{
		#region Constructor

		/// <summary>
		/// Create UDP receive state object
		/// </summary>
		/// <param name="client">UDP client</param>
		/// <param name="endPoint">Remote connection point</param>
		public UdpState(System.Net.Sockets.UdpClient client, EndPoint endPoint)
		{
			_client = client;
			_endPoint = endPoint;
		}

		#endregion

		#region Member variables

		/// <summary>UDP client</summary>
		protected System.Net.Sockets.UdpClient _client;

		/// <summary>Remote connection point</summary>
		protected EndPoint _endPoint;

		#endregion

		#region Public properties

		/// <summary>
		/// UdpClient for the state
		/// </summary>
		public System.Net.Sockets.UdpClient Client
		{
			get { return _client; }
		}

		/// <summary>
		/// EndPoint for the state
		/// </summary>
		public EndPoint EndPoint
		{
			get { return _endPoint; }
		}

		#endregion
	}
}
