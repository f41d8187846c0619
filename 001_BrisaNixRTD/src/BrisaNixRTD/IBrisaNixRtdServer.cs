/*
 * Declares the two dual COM interfaces for controlling the quote server outside the host's data
 * protocol. RTDServer implements the first, and a caller passes an implementation of the second to
 * RegisterClient to receive connection status changes as status names.
 */
using System;
using System.Runtime.InteropServices;

namespace BrisaNix.RTD
{
    /// <summary>
    /// BrisaNix RTD interface
    /// </summary>
    [ComVisible(true)]
    [Guid("0A3499C5-4809-48E3-A10C-3273F7942B36")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBrisaNixRtdServer
    {
        string Username { get; set; }
        string Password { get; set; }
        string Server { get; set; }
        int Port { get; set; }
        string ConnectionMode { get; set; }
        void SetProperty(string property, string value);
        string GetProperty(string property);
        void StartData();
        void StopData();
        /// <summary>
        /// Each call returns a new, increasing id, which UnregisterClient later takes to stop the
        /// callbacks.
        /// </summary>
        int RegisterClient(IBrisaNixRtdServerEvents events);
        void UnregisterClient(int clientId);
    }

    /// <summary>
    /// BrisaNix RTD events interface
    /// </summary>
    [ComVisible(true)]
    [Guid("AC21392F-62DB-47CF-B5C2-856E6F8533DF"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBrisaNixRtdServerEvents
    {
        void StatusChange(string previousStatus, string newStatus);
    }
}
