namespace velroria.Net
{
    /// <summary>
    /// Connector for DDF Plus connections that only get data from the Feed Recovery TCP Stream port (as opposed to the multicast address)
    /// </summary>
    internal class RecoveryClient : FeedConnector
    {
        /// <summary>
        /// RecoveryClient constructor that specifies the IP address of the server to connect to
        /// </summary>
        /// <param name="server"></param>
        public RecoveryClient(string server)
        {
            // The server given here is replaced by Connection.RecoveryStreamServer in
            // BeforeConnect on every connection attempt.
            _server = server;
            InitializeClient();
        }
        /// <summary>
        /// RecoveryClient constructor that specifies the IP address of the server and port to connect to
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        public RecoveryClient(string server, ushort port)
        {
            _server = server;
            // This port does not reach the connection: BeforeConnect resets _port to 0 before each
            // attempt.
            _port = port;
            InitializeClient();
        }
        /// <summary>
        /// Helper method used to initialize the client
        /// </summary>
        private void InitializeClient()
        {
            // Both constructors share this so the client is always created in TCP client mode.
            _connectionMode = velroria.ConnectionMode.TCPClient;
        }

        /// <summary>
        /// Called before connecting to allow any overrides to handle on-the-fly property changes if one or more connectors have multiple protocols.
        /// You may also handle configuration to override or cancel the current connection attempt.
        /// </summary>
        /// <param name="cancel">Set this parameter to true to cancel the connection attempt.</param>
        protected override void BeforeConnect(ref bool cancel)
        {
            base.BeforeConnect(ref cancel);
            // Mode, port and server are set again on every attempt, after the base class has run,
            // so changes made since construction are overwritten.
            _connectionMode = velroria.ConnectionMode.TCPClient;
            _port = 0;
            _server = Connection.RecoveryStreamServer;
        }
    }
}
