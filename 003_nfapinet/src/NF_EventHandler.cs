/*
 * Connects native driver callbacks with managed event handlers in both directions. NF_EventHandler
 * is the managed contract, and NF_EventHandlerInternal is a table of cdecl delegates in the layout
 * the native side reads. NF_EventHandlerFwd supplies the static entries of that table. It routes
 * each call, at the moment it happens, to m_pEventHandler, or to NFAPI.ProtocolFilters for TCP and
 * UDP events while the matching NFAPI flag is set. NF_EventHandlerProxy runs the other way,
 * presenting a native table as an NF_EventHandler. m_pEventHandler is shared static state that has
 * to be set before the driver raises its first event.
 */
using System;
using System.Runtime.InteropServices;

namespace nfapinet
{
    /// <summary>
    /// Implemented by the caller to receive the driver's events; one method per entry of
    /// NF_EventHandlerInternal.
    /// </summary>
    public interface NF_EventHandler
    {
        /// <summary>
        /// NF_EventHandlerFwd passes threadStart and threadEnd to the caller's handler whatever the
        /// proxy flags say; only the TCP and UDP methods below can be redirected.
        /// </summary>
        void threadStart();
        void threadEnd();
        /// <summary>
        /// pConnInfo is passed by reference, so changes the handler makes to the connection info
        /// reach the caller. tcpConnected and tcpClosed get their own copy of the struct, and
        /// changes made to it go nowhere.
        /// </summary>
        void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
        void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo);
        void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo);
        /// <summary>
        /// buf is unmanaged memory holding len bytes, so reading it takes Marshal.Copy or unsafe
        /// code.
        /// </summary>
        void tcpReceive(ulong id, IntPtr buf, int len);
        void tcpSend(ulong id, IntPtr buf, int len);
        void tcpCanReceive(ulong id);
        void tcpCanSend(ulong id);
        void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo);
        void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq);
        void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo);
        /// <summary>
        /// remoteAddress and options arrive as raw pointers, like buf, so the handler has to read
        /// the socket address and the options out of memory itself.
        /// </summary>
        void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
        void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
        void udpCanReceive(ulong id);
        void udpCanSend(ulong id);
    }

    /// <summary>
    /// The handler table in the layout the native side reads: one cdecl function pointer per
    /// entry, in this order. It is also read back from pfc_getNFEventHandler.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_EventHandlerInternal
    {
        /// <summary>
        /// UnmanagedFunctionPointer makes the marshaller hand out cdecl function pointers for these
        /// delegate types. Entries with the same signature share one type; for example, threadStart
        /// and threadEnd both use ThreadDelegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ThreadDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void TcpConnectRequestDelegate(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void TcpConnectionDelegate(ulong id, NF_TCP_CONN_INFO pConnInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void TcpDataDelegate(ulong id, IntPtr buf, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ConnectionIdDelegate(ulong id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UdpConnectionDelegate(ulong id, NF_UDP_CONN_INFO pConnInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UdpConnectRequestDelegate(ulong id, ref NF_UDP_CONN_REQUEST pConnReq);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UdpDataDelegate(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

        /// <summary>
        /// The declaration order of these fields is the table layout. Inserting, removing or
        /// reordering one shifts every entry after it, and the native side would then call the
        /// wrong method. A delegate placed here must stay reachable from managed code for as long
        /// as the native side may call it, because the garbage collector does not track native
        /// copies of the pointer.
        /// </summary>
        public ThreadDelegate threadStart;
        public ThreadDelegate threadEnd;
        public TcpConnectRequestDelegate tcpConnectRequest;
        public TcpConnectionDelegate tcpConnected;
        public TcpConnectionDelegate tcpClosed;
        public TcpDataDelegate tcpReceive;
        public TcpDataDelegate tcpSend;
        public ConnectionIdDelegate tcpCanReceive;
        public ConnectionIdDelegate tcpCanSend;
        public UdpConnectionDelegate udpCreated;
        public UdpConnectRequestDelegate udpConnectRequest;
        public UdpConnectionDelegate udpClosed;
        public UdpDataDelegate udpReceive;
        public UdpDataDelegate udpSend;
        public ConnectionIdDelegate udpCanReceive;
        public ConnectionIdDelegate udpCanSend;
    }

    /// <summary>
    /// Held only by NFAPI's unused IP handler field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_IPEventHandlerInternal
    {
    }

    /// <summary>
    /// The entries of the table that nfsdk_init hands to the driver. Each hands its event on to the
    /// caller's handler, or, for TCP and UDP events while ProxyToProtocolFiltersTcp or
    /// ProxyToProtocolFiltersUdp is set, to NFAPI.ProtocolFilters.
    /// </summary>
    public static class NF_EventHandlerFwd
    {
        /// <summary>
        /// Declared non-null but starts as null. Until it is set, threadStart, threadEnd and every
        /// event whose proxy flag is off throw NullReferenceException.
        /// </summary>
        public static NF_EventHandler m_pEventHandler = null!;

        /// <summary>
        /// Read on every call, so switching ProxyToProtocolFiltersTcp reroutes the next TCP event
        /// without rebuilding the handler table. udpHandler below checks its own flag, so TCP and
        /// UDP are routed independently.
        /// </summary>
        private static NF_EventHandler tcpHandler => NFAPI.ProxyToProtocolFiltersTcp ? NFAPI.ProtocolFilters : m_pEventHandler;
        private static NF_EventHandler udpHandler => NFAPI.ProxyToProtocolFiltersUdp ? NFAPI.ProtocolFilters : m_pEventHandler;

        public static void threadStart() => m_pEventHandler.threadStart();
        public static void threadEnd() => m_pEventHandler.threadEnd();
        /// <summary>
        /// ref is passed straight through, so whichever handler is chosen edits the caller's
        /// connection info.
        /// </summary>
        public static void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo) => tcpHandler.tcpConnectRequest(id, ref pConnInfo);
        public static void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo) => tcpHandler.tcpConnected(id, pConnInfo);
        public static void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo) => tcpHandler.tcpClosed(id, pConnInfo);
        public static void tcpReceive(ulong id, IntPtr buf, int len) => tcpHandler.tcpReceive(id, buf, len);
        public static void tcpSend(ulong id, IntPtr buf, int len) => tcpHandler.tcpSend(id, buf, len);
        public static void tcpCanReceive(ulong id) => tcpHandler.tcpCanReceive(id);
        public static void tcpCanSend(ulong id) => tcpHandler.tcpCanSend(id);
        public static void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo) => udpHandler.udpCreated(id, pConnInfo);
        public static void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq) => udpHandler.udpConnectRequest(id, ref pConnReq);
        public static void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo) => udpHandler.udpClosed(id, pConnInfo);
        public static void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => udpHandler.udpReceive(id, remoteAddress, buf, len, options);
        public static void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => udpHandler.udpSend(id, remoteAddress, buf, len, options);
        public static void udpCanReceive(ulong id) => udpHandler.udpCanReceive(id);
        public static void udpCanSend(ulong id) => udpHandler.udpCanSend(id);
    }

    /// <summary>
    /// An NF_EventHandler over a native handler table: each method calls the matching entry.
    /// </summary>
    public class NF_EventHandlerProxy : NF_EventHandler
    {
        /// <summary>
        /// EventHandlers is a struct, so reading the property yields a copy. Single entries can't
        /// be assigned through it; the table is assigned whole. A default table holds only null
        /// delegates, so calling any method before a table is assigned throws
        /// NullReferenceException.
        /// </summary>
        public NF_EventHandlerInternal EventHandlers { get; set; }

        public void threadStart() => EventHandlers.threadStart();
        public void threadEnd() => EventHandlers.threadEnd();
        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo) => EventHandlers.tcpConnectRequest(id, ref pConnInfo);
        public void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo) => EventHandlers.tcpConnected(id, pConnInfo);
        public void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo) => EventHandlers.tcpClosed(id, pConnInfo);
        public void tcpReceive(ulong id, IntPtr buf, int len) => EventHandlers.tcpReceive(id, buf, len);
        public void tcpSend(ulong id, IntPtr buf, int len) => EventHandlers.tcpSend(id, buf, len);
        public void tcpCanReceive(ulong id) => EventHandlers.tcpCanReceive(id);
        public void tcpCanSend(ulong id) => EventHandlers.tcpCanSend(id);
        public void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo) => EventHandlers.udpCreated(id, pConnInfo);
        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq) => EventHandlers.udpConnectRequest(id, ref pConnReq);
        public void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo) => EventHandlers.udpClosed(id, pConnInfo);
        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => EventHandlers.udpReceive(id, remoteAddress, buf, len, options);
        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => EventHandlers.udpSend(id, remoteAddress, buf, len, options);
        public void udpCanReceive(ulong id) => EventHandlers.udpCanReceive(id);
        public void udpCanSend(ulong id) => EventHandlers.udpCanSend(id);
    }
}
