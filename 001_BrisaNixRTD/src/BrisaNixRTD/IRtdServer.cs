/*
 * Declares the host's real-time data interfaces as ComImport types, with DispIds so that
 * late-bound calls reach the right members. The host calls ServerStart once with its callback,
 * ConnectData for each topic, RefreshData after the server raises UpdateNotify, DisconnectData as
 * topics go away, and ServerTerminate last.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrisaNix.RTD
{
    [ComVisible(true), ComImport, GuidAttribute("A43788C1-D91B-11D3-8F39-00C04F3651B8"),
    TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IRTDUpdateEvent
    {
        #region Methods

        /// <summary>
        /// RTDServer's timer calls this when quotes have changed; PreserveSig on a void method
        /// means a failing HRESULT is dropped rather than thrown.
        /// </summary>
        [DispIdAttribute(10), MethodImpl(MethodImplOptions.InternalCall), PreserveSig]
        void UpdateNotify();

        [DispIdAttribute(11)]
        int HeartbeatInterval
        {
            [param: In]
            [DispIdAttribute(11), MethodImpl(MethodImplOptions.InternalCall)]
            set;
            [DispIdAttribute(11), MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispIdAttribute(12), MethodImpl(MethodImplOptions.InternalCall)]
        void Disconnect();
        #endregion
    }

    [ComVisible(true), ComImport, Guid("EC0E6191-DB51-11D3-8F3E-00C04F3651B8"),
    TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IRtdServer
    {
        #region Methods

        [DispIdAttribute(10), MethodImpl(MethodImplOptions.InternalCall)]
        int ServerStart([In, MarshalAs(UnmanagedType.Interface)] IRTDUpdateEvent callback);

        /// <summary>
        /// parameters holds the topic's strings; RTDServer sets newValue to say whether the value
        /// it returns is usable yet.
        /// </summary>
        [DispIdAttribute(11), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ConnectData([In]int topicId, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] parameters, [In, Out]ref bool newValue);

        /// <summary>
        /// Returns a 2 by N array, with topic ids in row 0 and values in row 1, and sets topicCount
        /// to N.
        /// </summary>
        [DispIdAttribute(12), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        object[,] RefreshData([In, Out]ref int topicCount);

        [DispIdAttribute(13), MethodImpl(MethodImplOptions.InternalCall)]
        void DisconnectData([In]int topicId);

        [DispIdAttribute(14), MethodImpl(MethodImplOptions.InternalCall)]
        int Heartbeat();

        [DispIdAttribute(15), MethodImpl(MethodImplOptions.InternalCall)]
        void ServerTerminate();
        #endregion
    }
}
