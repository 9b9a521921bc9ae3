/*
 * Exposes the exports of the native nfsdk.dll to managed code as static methods. The static
 * constructor loads the library from the application's base directory and binds each export to a
 * Cdecl delegate field. Most public methods forward straight to those delegates. Some also adjust
 * the data on the way: they pad address byte arrays to 16 bytes, pack rule arrays into one
 * unmanaged block, or pin a char buffer for process names. The callback-taking nfsdk_init overload
 * sets up forwarding handlers, copies them to unmanaged memory and fetches the protocol-filter
 * handler table before starting the native side. The nfsdk_free overload with callbacks is its
 * counterpart for shutdown.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using NLog;
using usl.library_loader;

namespace nfapinet
{
    public class NFAPI
    {
        /// <summary>
        /// Keeps the loaded library for the life of the type, and every delegate field below is
        /// resolved through it. This field is assigned only in the static constructor.
        /// </summary>
        private static readonly LibraryLoader _loader;

        /// <summary>
        /// Each of the following fields is bound once to the export whose name appears in the
        /// static constructor, and the public wrappers call only these fields. Because they are
        /// static readonly, no wrapper can run unless every export resolved.
        /// </summary>
        private static readonly NfsdkInitDelegate _nfsdkInit;
        private static readonly PfcGetNFEventHandlerDelegate _pfcGetNFEventHandler;
        private static readonly NfsdkFreeDelegate _nfsdkFree;
        private static readonly NfsdkRegisterDriverDelegate _nfsdkRegisterDriver;
        private static readonly NfsdkRegisterDriverExDelegate _nfsdkRegisterDriverEx;
        private static readonly NfsdkUnRegisterDriverDelegate _nfsdkUnRegisterDriver;
        private static readonly NfsdkTcpSetConnectionStateDelegate _nfsdkTcpSetConnectionState;
        private static readonly NfsdkTcpPostSendDelegate _nfsdkTcpPostSend;
        private static readonly NfsdkTcpPostReceiveDelegate _nfsdkTcpPostReceive;
        private static readonly NfsdkTcpCloseDelegate _nfsdkTcpClose;
        private static readonly NfsdkUdpSetConnectionStateDelegate _nfsdkUdpSetConnectionState;
        private static readonly NfsdkUdpPostSendDelegate _nfsdkUdpPostSend;
        private static readonly NfsdkUdpPostReceiveDelegate _nfsdkUdpPostReceive;
        private static readonly NfsdkIpPostReceiveDelegate _nfsdkIpPostReceive;
        private static readonly NfsdkIpPostSendDelegate _nfsdkIpPostSend;
        private static readonly NfsdkAddRuleDelegate _nfsdkAddRule;
        private static readonly NfsdkAddRuleExDelegate _nfsdkAddRuleEx;
        private static readonly NfsdkSetRulesDelegate _nfsdkSetRules;
        private static readonly NfsdkSetRulesExDelegate _nfsdkSetRulesEx;
        private static readonly NfsdkDeleteRulesDelegate _nfsdkDeleteRules;
        private static readonly NfsdkSetTCPTimeoutDelegate _nfsdkSetTCPTimeout;
        private static readonly NfsdkTcpDisableFilteringDelegate _nfsdkTcpDisableFiltering;
        private static readonly NfsdkUdpDisableFilteringDelegate _nfsdkUdpDisableFiltering;
        private static readonly NfsdkSetOptionsDelegate _nfsdkSetOptions;
        private static readonly NfsdkCompleteTCPConnectRequestDelegate _nfsdkCompleteTCPConnectRequest;
        private static readonly NfsdkCompleteUDPConnectRequestDelegate _nfsdkCompleteUDPConnectRequest;
        private static readonly NfsdkGetTCPConnInfoDelegate _nfsdkGetTCPConnInfo;
        private static readonly NfsdkGetUDPConnInfoDelegate _nfsdkGetUDPConnInfo;
        private static readonly NfsdkGetProcessNameWDelegate _nfsdkGetProcessNameW;
        private static readonly NfsdkGetProcessNameFromKernelDelegate _nfsdkGetProcessNameFromKernel;
        private static readonly NfsdkAdjustProcessPriviledgesDelegate _nfsdkAdjustProcessPriviledges;
        private static readonly NfsdkAddFlowCtlDelegate _nfsdkAddFlowCtl;
        private static readonly NfsdkDeleteFlowCtlDelegate _nfsdkDeleteFlowCtl;
        private static readonly NfsdkSetTCPFlowCtlDelegate _nfsdkSetTCPFlowCtl;
        private static readonly NfsdkSetUDPFlowCtlDelegate _nfsdkSetUDPFlowCtl;
        private static readonly NfsdkModifyFlowCtlDelegate _nfsdkModifyFlowCtl;
        private static readonly NfsdkGetFlowCtlStatDelegate _nfsdkGetFlowCtlStat;
        private static readonly NfsdkGetTCPStatDelegate _nfsdkGetTCPStat;
        private static readonly NfsdkGetUDPStatDelegate _nfsdkGetUDPStat;
        private static readonly NfsdkTcpSetSockOptRefDelegate _nfsdkTcpSetSockOptRef;
        private static readonly NfsdkTcpSetSockOptPtrDelegate _nfsdkTcpSetSockOptPtr;
        private static readonly NfsdkAddBindingRuleDelegate _nfsdkAddBindingRule;
        private static readonly NfsdkDeleteBindingRulesDelegate _nfsdkDeleteBindingRules;
        private static readonly NfsdkGetDriverTypeDelegate _nfsdkGetDriverType;
        private static readonly NfsdkClearUdpHashesDelegate _nfsdkClearUdpHashes;

        /// <summary>
        /// Static field initializers run before this body in textual order, so _logger is already
        /// set here even though it is declared further down. Any load or bind failure is logged and
        /// rethrown. A type initializer failure surfaces as TypeInitializationException on the
        /// first use of NFAPI, and the type stays unusable for the rest of the process.
        /// </summary>
        static NFAPI()
        {
            try
            {
                // The library is looked up next to the application's binaries rather than through
                // the normal DLL search path.
                _loader = new LibraryLoader(Path.Combine(AppContext.BaseDirectory, "nfsdk.dll"), _logger);
                _nfsdkInit = _loader.LoadFunction<NfsdkInitDelegate>("nfsdk_init");
                _pfcGetNFEventHandler = _loader.LoadFunction<PfcGetNFEventHandlerDelegate>("pfc_getNFEventHandler");
                _nfsdkFree = _loader.LoadFunction<NfsdkFreeDelegate>("nfsdk_free");
                _nfsdkRegisterDriver = _loader.LoadFunction<NfsdkRegisterDriverDelegate>("nfsdk_registerDriver");
                _nfsdkRegisterDriverEx = _loader.LoadFunction<NfsdkRegisterDriverExDelegate>("nfsdk_registerDriverEx");
                _nfsdkUnRegisterDriver = _loader.LoadFunction<NfsdkUnRegisterDriverDelegate>("nfsdk_unRegisterDriver");
                _nfsdkTcpSetConnectionState = _loader.LoadFunction<NfsdkTcpSetConnectionStateDelegate>("nfsdk_tcpSetConnectionState");
                _nfsdkTcpPostSend = _loader.LoadFunction<NfsdkTcpPostSendDelegate>("nfsdk_tcpPostSend");
                _nfsdkTcpPostReceive = _loader.LoadFunction<NfsdkTcpPostReceiveDelegate>("nfsdk_tcpPostReceive");
                _nfsdkTcpClose = _loader.LoadFunction<NfsdkTcpCloseDelegate>("nfsdk_tcpClose");
                _nfsdkUdpSetConnectionState = _loader.LoadFunction<NfsdkUdpSetConnectionStateDelegate>("nfsdk_udpSetConnectionState");
                _nfsdkUdpPostSend = _loader.LoadFunction<NfsdkUdpPostSendDelegate>("nfsdk_udpPostSend");
                _nfsdkUdpPostReceive = _loader.LoadFunction<NfsdkUdpPostReceiveDelegate>("nfsdk_udpPostReceive");
                _nfsdkIpPostReceive = _loader.LoadFunction<NfsdkIpPostReceiveDelegate>("nfsdk_ipPostReceive");
                _nfsdkIpPostSend = _loader.LoadFunction<NfsdkIpPostSendDelegate>("nfsdk_ipPostSend");
                _nfsdkAddRule = _loader.LoadFunction<NfsdkAddRuleDelegate>("nfsdk_addRule");
                _nfsdkAddRuleEx = _loader.LoadFunction<NfsdkAddRuleExDelegate>("nfsdk_addRuleEx");
                _nfsdkSetRules = _loader.LoadFunction<NfsdkSetRulesDelegate>("nfsdk_setRules");
                _nfsdkSetRulesEx = _loader.LoadFunction<NfsdkSetRulesExDelegate>("nfsdk_setRulesEx");
                _nfsdkDeleteRules = _loader.LoadFunction<NfsdkDeleteRulesDelegate>("nfsdk_deleteRules");
                _nfsdkSetTCPTimeout = _loader.LoadFunction<NfsdkSetTCPTimeoutDelegate>("nfsdk_setTCPTimeout");
                _nfsdkTcpDisableFiltering = _loader.LoadFunction<NfsdkTcpDisableFilteringDelegate>("nfsdk_tcpDisableFiltering");
                _nfsdkUdpDisableFiltering = _loader.LoadFunction<NfsdkUdpDisableFilteringDelegate>("nfsdk_udpDisableFiltering");
                _nfsdkSetOptions = _loader.LoadFunction<NfsdkSetOptionsDelegate>("nfsdk_setOptions");
                _nfsdkCompleteTCPConnectRequest = _loader.LoadFunction<NfsdkCompleteTCPConnectRequestDelegate>("nfsdk_completeTCPConnectRequest");
                _nfsdkCompleteUDPConnectRequest = _loader.LoadFunction<NfsdkCompleteUDPConnectRequestDelegate>("nfsdk_completeUDPConnectRequest");
                _nfsdkGetTCPConnInfo = _loader.LoadFunction<NfsdkGetTCPConnInfoDelegate>("nfsdk_getTCPConnInfo");
                _nfsdkGetUDPConnInfo = _loader.LoadFunction<NfsdkGetUDPConnInfoDelegate>("nfsdk_getUDPConnInfo");
                _nfsdkGetProcessNameW = _loader.LoadFunction<NfsdkGetProcessNameWDelegate>("nfsdk_getProcessNameW");
                _nfsdkGetProcessNameFromKernel = _loader.LoadFunction<NfsdkGetProcessNameFromKernelDelegate>("nfsdk_getProcessNameFromKernel");
                _nfsdkAdjustProcessPriviledges = _loader.LoadFunction<NfsdkAdjustProcessPriviledgesDelegate>("nfsdk_adjustProcessPriviledges");
                _nfsdkAddFlowCtl = _loader.LoadFunction<NfsdkAddFlowCtlDelegate>("nfsdk_addFlowCtl");
                _nfsdkDeleteFlowCtl = _loader.LoadFunction<NfsdkDeleteFlowCtlDelegate>("nfsdk_deleteFlowCtl");
                _nfsdkSetTCPFlowCtl = _loader.LoadFunction<NfsdkSetTCPFlowCtlDelegate>("nfsdk_setTCPFlowCtl");
                _nfsdkSetUDPFlowCtl = _loader.LoadFunction<NfsdkSetUDPFlowCtlDelegate>("nfsdk_setUDPFlowCtl");
                _nfsdkModifyFlowCtl = _loader.LoadFunction<NfsdkModifyFlowCtlDelegate>("nfsdk_modifyFlowCtl");
                _nfsdkGetFlowCtlStat = _loader.LoadFunction<NfsdkGetFlowCtlStatDelegate>("nfsdk_getFlowCtlStat");
                _nfsdkGetTCPStat = _loader.LoadFunction<NfsdkGetTCPStatDelegate>("nfsdk_getTCPStat");
                _nfsdkGetUDPStat = _loader.LoadFunction<NfsdkGetUDPStatDelegate>("nfsdk_getUDPStat");
                // This export is bound twice under two delegate signatures. The ref int form lets
                // callers pass a plain integer option value by address.
                _nfsdkTcpSetSockOptRef   = _loader.LoadFunction<NfsdkTcpSetSockOptRefDelegate>("nfsdk_tcpSetSockOpt");
                // This second binding of the same export takes a raw pointer, so callers can pass
                // an option buffer of any length with its matching optlen.
                _nfsdkTcpSetSockOptPtr   = _loader.LoadFunction<NfsdkTcpSetSockOptPtrDelegate>("nfsdk_tcpSetSockOpt");
                _nfsdkAddBindingRule = _loader.LoadFunction<NfsdkAddBindingRuleDelegate>("nfsdk_addBindingRule");
                _nfsdkDeleteBindingRules = _loader.LoadFunction<NfsdkDeleteBindingRulesDelegate>("nfsdk_deleteBindingRules");
                _nfsdkGetDriverType = _loader.LoadFunction<NfsdkGetDriverTypeDelegate>("nfsdk_getDriverType");
                _nfsdkClearUdpHashes = _loader.LoadFunction<NfsdkClearUdpHashesDelegate>("nfsdk_clearUdpHashes");
            }
            catch (Exception loadEx)
            {
                // The message and the exception both go to the log before the rethrow, which
                // preserves the original exception as the inner cause.
                _logger.Error(loadEx, $"Failed to load nfsdk.dll or resolve its functions: {loadEx.Message}");
                throw;
            }
        }

        /// <summary>
        /// Every delegate declares Cdecl, so the caller cleans the stack. These signatures must
        /// match the native exports exactly, or calls will corrupt the stack or the arguments.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkInitDelegate(string driverName, IntPtr pHandler);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr PfcGetNFEventHandlerDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NfsdkFreeDelegate();
        /// <summary>
        /// Driver names and paths are marshaled as null-terminated ANSI strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkRegisterDriverDelegate([MarshalAs(UnmanagedType.LPStr)] string driverName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkRegisterDriverExDelegate([MarshalAs(UnmanagedType.LPStr)] string driverName, [MarshalAs(UnmanagedType.LPStr)] string driverPath);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkUnRegisterDriverDelegate([MarshalAs(UnmanagedType.LPStr)] string driverName);
        /// <summary>
        /// The suspended argument is an int flag rather than a bool, so the wrapper passes the
        /// caller's value through unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpSetConnectionStateDelegate(ulong id, int suspended);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpPostSendDelegate(ulong id, IntPtr buf, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpPostReceiveDelegate(ulong id, IntPtr buf, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpCloseDelegate(ulong id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkUdpSetConnectionStateDelegate(ulong id, int suspended);
        /// <summary>
        /// The remote address, data buffer and options are all raw pointers. The caller owns that
        /// memory and must keep it valid for the duration of the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkUdpPostSendDelegate(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkUdpPostReceiveDelegate(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
        /// <summary>
        /// The packet options struct is passed by reference, so the native side receives its
        /// address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkIpPostReceiveDelegate(IntPtr buf, int len, ref NF_IP_PACKET_OPTIONS options);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkIpPostSendDelegate(IntPtr buf, int len, ref NF_IP_PACKET_OPTIONS options);
        /// <summary>
        /// Rules go by reference. toHead is an int flag that the wrappers pass through untouched.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkAddRuleDelegate(ref NF_RULE pRule, int toHead);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkAddRuleExDelegate(ref NF_RULE_EX pRule, int toHead);
        /// <summary>
        /// These take a pointer to a contiguous block of marshaled rules plus a count.
        /// nfsdk_setRules and nfsdk_setRulesEx build that block.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkSetRulesDelegate(IntPtr pRules, int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkSetRulesExDelegate(IntPtr pRules, int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkDeleteRulesDelegate();
        /// <summary>
        /// Returns a uint rather than a status, and the wrapper hands it back as is.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint NfsdkSetTCPTimeoutDelegate(uint timeout);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpDisableFilteringDelegate(ulong id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkUdpDisableFilteringDelegate(ulong id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NfsdkSetOptionsDelegate(uint nThreads, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkCompleteTCPConnectRequestDelegate(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkCompleteUDPConnectRequestDelegate(ulong id, ref NF_UDP_CONN_REQUEST pConnInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkGetTCPConnInfoDelegate(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkGetUDPConnInfoDelegate(ulong id, ref NF_UDP_CONN_INFO pConnInfo);
        /// <summary>
        /// The bool return uses default bool marshaling, which reads a 4-byte value where nonzero
        /// means success. len counts characters in the buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate bool NfsdkGetProcessNameWDelegate(uint processId, IntPtr buf, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate bool NfsdkGetProcessNameFromKernelDelegate(uint processId, IntPtr buf, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NfsdkAdjustProcessPriviledgesDelegate();
        /// <summary>
        /// The flow-control handle comes back through the ref UInt32 argument. The other
        /// flow-control calls then take that handle as input.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkAddFlowCtlDelegate(ref NF_FLOWCTL_DATA pData, ref UInt32 pFcHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkDeleteFlowCtlDelegate(UInt32 fcHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkSetTCPFlowCtlDelegate(ulong id, UInt32 fcHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkSetUDPFlowCtlDelegate(ulong id, UInt32 fcHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkModifyFlowCtlDelegate(UInt32 fcHandle, ref NF_FLOWCTL_DATA pData);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkGetFlowCtlStatDelegate(UInt32 fcHandle, ref NF_FLOWCTL_STAT pStat);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkGetTCPStatDelegate(ulong id, ref NF_FLOWCTL_STAT pStat);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkGetUDPStatDelegate(ulong id, ref NF_FLOWCTL_STAT pStat);
        /// <summary>
        /// optlen is the byte size of what optval points at, for example 4 for an int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpSetSockOptRefDelegate(ulong id, NF_SOCKET_OPTIONS optname, ref int optval, int optlen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkTcpSetSockOptPtrDelegate(ulong id, NF_SOCKET_OPTIONS optname, IntPtr optval, int optlen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkAddBindingRuleDelegate(ref NF_BINDING_RULE pRule, int toHead);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkDeleteBindingRulesDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint NfsdkGetDriverTypeDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NF_STATUS NfsdkClearUdpHashesDelegate();

        /// <summary>
        /// Declared after the static constructor, but field initializers run before the constructor
        /// body, so the load-failure path can log.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the unmanaged copy of the event handler table whose address is handed to the
        /// native init. It stays zero until the callback-taking nfsdk_init runs.
        /// </summary>
        private static unsafe IntPtr m_pEventHandlerRaw = (IntPtr)0;
        private static unsafe IntPtr m_pIPEventHandlerRaw = (IntPtr)0;

        /// <summary>
        /// Holds the managed table of forwarding delegates. Keeping it in a static field keeps
        /// those delegates reachable, so the function pointers given to native code stay valid
        /// after init returns.
        /// </summary>
        private static NF_EventHandlerInternal m_pEventHandler;
        private static NF_IPEventHandlerInternal m_pIPEventHandler;

        /// <summary>
        /// Filled by the callback-taking nfsdk_init from the handler table the native library
        /// exposes, and null before that.
        /// </summary>
        private static NF_EventHandler m_pProtocolFilterEventHandler = null;

        public static NF_EventHandler ProtocolFilters => m_pProtocolFilterEventHandler;

        /// <summary>
        /// Both flags default to false. This class only stores them.
        /// </summary>
        public static bool ProxyToProtocolFiltersTcp { get; set; } = false;
        public static bool ProxyToProtocolFiltersUdp { get; set; } = false;

        /// <summary>
        /// These are the option identifiers accepted by the nfsdk_tcpSetSockOpt overloads. The
        /// numeric values are passed to native code unchanged.
        /// </summary>
        public enum NF_SOCKET_OPTIONS
        {
            TCP_SOCKET_NODELAY = 0x0001,
            TCP_SOCKET_KEEPALIVE = 0x0002,
            TCP_SOCKET_OOBINLINE = 0x0003,
            TCP_SOCKET_BSDURGENT = 0x0004,
            TCP_SOCKET_ATMARK = 0x0005,
            TCP_SOCKET_WINDOW = 0x0006,
        }

        /// <summary>
        /// Passes the caller's handler pointer straight to native init. It sets up no forwarding
        /// delegates and no protocol-filter handler, so ProtocolFilters stays unchanged.
        /// </summary>
        public static NF_STATUS nfsdk_init(string driverName, IntPtr pHandler)
        {
            return _nfsdkInit(driverName, pHandler);
        }

        /// <summary>
        /// Order matters here. The start callback runs first, then the forwarder gets the managed
        /// handler, then privileges are adjusted. After that the delegate table is built and copied
        /// to unmanaged memory, the protocol-filter table is captured, the thread count is set, and
        /// only then does native init start.
        /// </summary>
        public static NF_STATUS nfsdk_init(string driverName, NF_EventHandler pHandler, Action<string> driverStartCallback, Action<Exception, string> errorCallback)
        {
            try
            {
                // The start callback receives the driver name before any native call is made.
                driverStartCallback?.Invoke(driverName);
            }
            catch (Exception e)
            {
                errorCallback?.Invoke(e, "driverStartCallback raised an exception");
                // A throwing start callback ends init here with NF_STATUS_FAIL. No handler is
                // installed and the native library is not touched.
                return NF_STATUS.NF_STATUS_FAIL;
            }
            // The forwarding methods assigned below dispatch to this handler, so it must be set
            // before the native side can raise events.
            NF_EventHandlerFwd.m_pEventHandler = pHandler;

            nfsdk_adjustProcessPriviledges();

            // The table wires each event slot to the matching static forwarding method. All
            // sixteen slots are filled before the table is copied out.
            m_pEventHandler = new NF_EventHandlerInternal();
            m_pEventHandler.threadStart = NF_EventHandlerFwd.threadStart;
            m_pEventHandler.threadEnd = NF_EventHandlerFwd.threadEnd;
            m_pEventHandler.tcpConnectRequest = NF_EventHandlerFwd.tcpConnectRequest;
            m_pEventHandler.tcpConnected = NF_EventHandlerFwd.tcpConnected;
            m_pEventHandler.tcpClosed = NF_EventHandlerFwd.tcpClosed;
            m_pEventHandler.tcpReceive = NF_EventHandlerFwd.tcpReceive;
            m_pEventHandler.tcpSend = NF_EventHandlerFwd.tcpSend;
            m_pEventHandler.tcpCanReceive = NF_EventHandlerFwd.tcpCanReceive;
            m_pEventHandler.tcpCanSend = NF_EventHandlerFwd.tcpCanSend;
            m_pEventHandler.udpCreated = NF_EventHandlerFwd.udpCreated;
            m_pEventHandler.udpConnectRequest = NF_EventHandlerFwd.udpConnectRequest;
            m_pEventHandler.udpClosed = NF_EventHandlerFwd.udpClosed;
            m_pEventHandler.udpReceive = NF_EventHandlerFwd.udpReceive;
            m_pEventHandler.udpSend = NF_EventHandlerFwd.udpSend;
            m_pEventHandler.udpCanReceive = NF_EventHandlerFwd.udpCanReceive;
            m_pEventHandler.udpCanSend = NF_EventHandlerFwd.udpCanSend;

            // The buffer is sized to the marshaled size of the table, so the native side can read
            // every function pointer slot.
            m_pEventHandlerRaw = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(NF_EventHandlerInternal)));
            // Converts each delegate to a function pointer while copying the struct into the
            // unmanaged block, and that block is what native init receives.
            System.Runtime.InteropServices.Marshal.StructureToPtr(m_pEventHandler, m_pEventHandlerRaw, true);

            // This runs before native init, so ProtocolFilters is available once this method
            // returns.
            m_pProtocolFilterEventHandler = pf_getNFEventHandler();

            // Sets one worker thread per logical processor with flags zero. On an 8-processor
            // machine nThreads is 8.
            nfsdk_setOptions((uint)Environment.ProcessorCount, 0);

            // The status returned by native init is the result of this overload.
            return nfsdk_init(driverName, (IntPtr)m_pEventHandlerRaw);
        }

        public static IntPtr pfc_getNFEventHandler()
        {
            return _pfcGetNFEventHandler();
        }
        
        /// <summary>
        /// Reads the native handler table as an NF_EventHandlerInternal and wraps it in
        /// NF_EventHandlerProxy. Managed code can then call the native protocol-filter handlers
        /// through the NF_EventHandler interface.
        /// </summary>
        public static NF_EventHandler pf_getNFEventHandler()
        {
            // PtrToStructure copies the table, so later changes to the native table are not seen
            // by the returned proxy.
            var proxyStruct = (NF_EventHandlerInternal)System.Runtime.InteropServices.Marshal.PtrToStructure(_pfcGetNFEventHandler(), typeof(NF_EventHandlerInternal));
            return new NF_EventHandlerProxy() { EventHandlers = proxyStruct };
        }

        public static void nfsdk_free()
        {
            _nfsdkFree();
        }

        /// <summary>
        /// Shutdown counterpart of the callback-taking nfsdk_init. Native cleanup runs first, then
        /// the stop callback. Each step is guarded on its own, so a failing free still lets the
        /// stop callback run. Errors go to onErrorCallback and are dropped if it is null; nothing
        /// is rethrown.
        /// </summary>
        public static void nfsdk_free(string driverName, Action<string> driverStopCallback, Action<Exception, string> onErrorCallback)
        {
            try
            {
                _nfsdkFree();
            }
            catch (Exception e)
            {
                onErrorCallback?.Invoke(e, "nfsdk_free call raised an exception");
            }
            try
            {
                // The stop callback receives the same driver name the caller passes in.
                driverStopCallback?.Invoke(driverName);
            }
            catch (Exception e)
            {
                onErrorCallback?.Invoke(e, "driverStopCallback raised an exception");
            }
        }

        public static NF_STATUS nfsdk_registerDriver(string driverName)
        {
            return _nfsdkRegisterDriver(driverName);
        }

        public static NF_STATUS nfsdk_registerDriverEx(string driverName, string driverPath)
        {
            return _nfsdkRegisterDriverEx(driverName, driverPath);
        }

        public static NF_STATUS nfsdk_unRegisterDriver(string driverName)
        {
            return _nfsdkUnRegisterDriver(driverName);
        }

        public static NF_STATUS nfsdk_tcpSetConnectionState(ulong id, int suspended)
        {
            return _nfsdkTcpSetConnectionState(id, suspended);
        }

        public static NF_STATUS nfsdk_tcpPostSend(ulong id, IntPtr buf, int len)
        {
            return _nfsdkTcpPostSend(id, buf, len);
        }

        public static NF_STATUS nfsdk_tcpPostReceive(ulong id, IntPtr buf, int len)
        {
            return _nfsdkTcpPostReceive(id, buf, len);
        }

        public static NF_STATUS nfsdk_tcpClose(ulong id)
        {
            return _nfsdkTcpClose(id);
        }

        public static NF_STATUS nfsdk_udpSetConnectionState(ulong id, int suspended)
        {
            return _nfsdkUdpSetConnectionState(id, suspended);
        }

        public static NF_STATUS nfsdk_udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options)
        {
            return _nfsdkUdpPostSend(id, remoteAddress, buf, len, options);
        }

        public static NF_STATUS nfsdk_udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options)
        {
            return _nfsdkUdpPostReceive(id, remoteAddress, buf, len, options);
        }

        public static NF_STATUS nfsdk_ipPostReceive(IntPtr buf, int len, ref NF_IP_PACKET_OPTIONS options)
        {
            return _nfsdkIpPostReceive(buf, len, ref options);
        }

        public static NF_STATUS nfsdk_ipPostSend(IntPtr buf, int len, ref NF_IP_PACKET_OPTIONS options)
        {
            return _nfsdkIpPostSend(buf, len, ref options);
        }

        /// <summary>
        /// Ensures an address array is at least 16 bytes, the length of an IPv6 address. Null
        /// becomes 16 zero bytes. A 4-byte IPv4 array is resized to 16, keeping bytes 0 to 3 and
        /// zero-filling bytes 4 to 15. Arrays of 16 bytes or more are left as they are.
        /// </summary>
        private static void updateAddressLength(ref byte[] buf)
        {
            if (buf == null)
            {
                buf = new byte[16];
                return;
            }

            if (buf.Length < 16)
            {
                // Array.Resize swaps in a new, longer array through the ref, so the field now
                // points at a different array.
                Array.Resize(ref buf, 16);
            }
        }

        /// <summary>
        /// Pads all four address and mask fields to 16 bytes on the parameter, then passes the rule
        /// to native code by reference.
        /// </summary>
        public static NF_STATUS nfsdk_addRule(NF_RULE pRule, int toHead)
        {
            updateAddressLength(ref pRule.localIpAddress);
            updateAddressLength(ref pRule.localIpAddressMask);
            updateAddressLength(ref pRule.remoteIpAddress);
            updateAddressLength(ref pRule.remoteIpAddressMask);
            return _nfsdkAddRule(ref pRule, toHead);
        }

        /// <summary>
        /// Same padding as nfsdk_addRule, applied to the extended rule layout.
        /// </summary>
        public static NF_STATUS nfsdk_addRuleEx(NF_RULE_EX pRule, int toHead)
        {
            updateAddressLength(ref pRule.localIpAddress);
            updateAddressLength(ref pRule.localIpAddressMask);
            updateAddressLength(ref pRule.remoteIpAddress);
            updateAddressLength(ref pRule.remoteIpAddressMask);
            return _nfsdkAddRuleEx(ref pRule, toHead);
        }

        /// <summary>
        /// Packs the rules into one unmanaged block at a fixed stride and hands the block and count
        /// to native code. A null array throws NullReferenceException at rules.Length. An empty
        /// array allocates zero bytes and passes a count of 0.
        /// </summary>
        public static NF_STATUS nfsdk_setRules(NF_RULE[] rules)
        {
            NF_RULE rule;
            var rulesPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(rules.Length * System.Runtime.InteropServices.Marshal.SizeOf(typeof(NF_RULE)));
            try
            {
                var positionPtr = rulesPtr.ToInt64();
                for (var i = 0; i < rules.Length; i++)
                {
                    // Each element is copied into the local rule before padding, and the padded
                    // copy is what gets marshaled.
                    rule = rules[i];
                    updateAddressLength(ref rule.localIpAddress);
                    updateAddressLength(ref rule.localIpAddressMask);
                    updateAddressLength(ref rule.remoteIpAddress);
                    updateAddressLength(ref rule.remoteIpAddressMask);
                    // fDeleteOld is false because this slot holds fresh, uninitialized memory with
                    // nothing to release.
                    System.Runtime.InteropServices.Marshal.StructureToPtr(rule, new IntPtr(positionPtr), false);
                    // Advances by the marshaled size. For 3 rules of size S, they land at offsets
                    // 0, S and 2S.
                    positionPtr += System.Runtime.InteropServices.Marshal.SizeOf(typeof(NF_RULE));
                }
                return _nfsdkSetRules(rulesPtr, rules.Length);
            }
            finally
            {
                // The native call copies the rules, so the block is freed on every path.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(rulesPtr);
            }
        }

        /// <summary>
        /// Same packing as nfsdk_setRules, using the marshaled size of NF_RULE_EX as the stride.
        /// </summary>
        public static NF_STATUS nfsdk_setRulesEx(NF_RULE_EX[] rules)
        {
            NF_RULE_EX rule;
            var rulesPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(rules.Length * System.Runtime.InteropServices.Marshal.SizeOf(typeof(NF_RULE_EX)));
            try
            {
                var positionPtr = rulesPtr.ToInt64();
                for (var i = 0; i < rules.Length; i++)
                {
                    rule = rules[i];
                    updateAddressLength(ref rule.localIpAddress);
                    updateAddressLength(ref rule.localIpAddressMask);
                    updateAddressLength(ref rule.remoteIpAddress);
                    updateAddressLength(ref rule.remoteIpAddressMask);
                    System.Runtime.InteropServices.Marshal.StructureToPtr(rule, new IntPtr(positionPtr), false);
                    positionPtr += System.Runtime.InteropServices.Marshal.SizeOf(typeof(NF_RULE_EX));
                }
                return _nfsdkSetRulesEx(rulesPtr, rules.Length);
            }
            finally
            {
                // The native call copies the rules, so the block is freed on every path.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(rulesPtr);
            }
        }

        public static NF_STATUS nfsdk_deleteRules()
        {
            return _nfsdkDeleteRules();
        }

        public static uint nfsdk_setTCPTimeout(uint timeout)
        {
            return _nfsdkSetTCPTimeout(timeout);
        }

        public static NF_STATUS nfsdk_tcpDisableFiltering(ulong id)
        {
            return _nfsdkTcpDisableFiltering(id);
        }

        public static NF_STATUS nfsdk_udpDisableFiltering(ulong id)
        {
            return _nfsdkUdpDisableFiltering(id);
        }

        public static void nfsdk_setOptions(uint nThreads, uint flags)
        {
            _nfsdkSetOptions(nThreads, flags);
        }

        public static NF_STATUS nfsdk_completeTCPConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            return _nfsdkCompleteTCPConnectRequest(id, ref pConnInfo);
        }

        public static NF_STATUS nfsdk_completeUDPConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnInfo)
        {
            return _nfsdkCompleteUDPConnectRequest(id, ref pConnInfo);
        }

        public static NF_STATUS nfsdk_getTCPConnInfo(ulong id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            return _nfsdkGetTCPConnInfo(id, ref pConnInfo);
        }

        public static NF_STATUS nfsdk_getUDPConnInfo(ulong id, ref NF_UDP_CONN_INFO pConnInfo)
        {
            return _nfsdkGetUDPConnInfo(id, ref pConnInfo);
        }

        /// <summary>
        /// Asks native code for a process name using a pinned 1024-character buffer. It returns the
        /// null-terminated UTF-16 string on success and "System" whenever the native call reports
        /// failure.
        /// </summary>
        public static string nfsdk_getProcessNameFromKernel(uint processId)
        {
            var len = 1024;
            unsafe
            {
                // fixed pins the new array so its address stays put while native code writes to
                // it. len is a character count, and the buffer holds 2048 bytes.
                fixed (char* pName = new char[len])
                {
                    if (_nfsdkGetProcessNameFromKernel(processId, (IntPtr)pName, len))
                    {
                        // Reads up to the first null character, so the native side must terminate
                        // the string within the buffer.
                        return System.Runtime.InteropServices.Marshal.PtrToStringUni((IntPtr)pName);
                    }
                }
            }
            return "System";
        }

        /// <summary>
        /// Same pattern as nfsdk_getProcessNameFromKernel, but it uses a 256-character buffer and
        /// the user-mode export, with "System" again as the fallback.
        /// </summary>
        public static string nfsdk_getProcessName(uint processId)
        {
            var len = 256;
            unsafe
            {
                fixed (char* pName = new char[len])
                {
                    if(_nfsdkGetProcessNameW(processId, (IntPtr)pName, len))
                    {
                        return System.Runtime.InteropServices.Marshal.PtrToStringUni((IntPtr)pName);
                    }
                }
            }
            return "System";
        }

        public static void nfsdk_adjustProcessPriviledges()
        {
            _nfsdkAdjustProcessPriviledges();
        }

        public static NF_STATUS nfsdk_addFlowCtl(ref NF_FLOWCTL_DATA pData, ref UInt32 pFcHandle)
        {
            return _nfsdkAddFlowCtl(ref pData, ref pFcHandle);
        }

        public static NF_STATUS nfsdk_deleteFlowCtl(UInt32 fcHandle)
        {
            return _nfsdkDeleteFlowCtl(fcHandle);
        }

        public static NF_STATUS nfsdk_setTCPFlowCtl(ulong id, UInt32 fcHandle)
        {
            return _nfsdkSetTCPFlowCtl(id, fcHandle);
        }

        public static NF_STATUS nfsdk_setUDPFlowCtl(ulong id, UInt32 fcHandle)
        {
            return _nfsdkSetUDPFlowCtl(id, fcHandle);
        }

        public static NF_STATUS nfsdk_modifyFlowCtl(UInt32 fcHandle, ref NF_FLOWCTL_DATA pData)
        {
            return _nfsdkModifyFlowCtl(fcHandle, ref pData);
        }

        public static NF_STATUS nfsdk_getFlowCtlStat(UInt32 fcHandle, ref NF_FLOWCTL_STAT pStat)
        {
            return _nfsdkGetFlowCtlStat(fcHandle, ref pStat);
        }

        public static NF_STATUS nfsdk_getTCPStat(ulong id, ref NF_FLOWCTL_STAT pStat)
        {
            return _nfsdkGetTCPStat(id, ref pStat);
        }

        public static NF_STATUS nfsdk_getUDPStat(ulong id, ref NF_FLOWCTL_STAT pStat)
        {
            return _nfsdkGetUDPStat(id, ref pStat);
        }

        public static NF_STATUS nfsdk_tcpSetSockOpt(ulong id, NF_SOCKET_OPTIONS optname, ref int optval, int optlen)
        {
            return _nfsdkTcpSetSockOptRef(id, optname, ref optval, optlen);
        }

        public static NF_STATUS nfsdk_tcpSetSockOpt(ulong id, NF_SOCKET_OPTIONS optname, IntPtr optval, int optlen)
        {
            return _nfsdkTcpSetSockOptPtr(id, optname, optval, optlen);
        }

        /// <summary>
        /// Converts the bool to an int, true to 1 and false to 0, and passes it by reference with
        /// optlen 4, the size of an int.
        /// </summary>
        public static NF_STATUS nfsdk_tcpSetSockOpt(ulong id, NF_SOCKET_OPTIONS optname, bool optval)
        {            
            var iVar = optval ? 1 : 0;
            return _nfsdkTcpSetSockOptRef(id, optname, ref iVar, Marshal.SizeOf(typeof(int)));
        }

        /// <summary>
        /// Pads the local address, its mask and the replacement local address to 16 bytes before
        /// the native call. Unlike the rule wrappers, there is no remote address to pad here.
        /// </summary>
        public static NF_STATUS nfsdk_addBindingRule(NF_BINDING_RULE pRule, int toHead)
        {
            updateAddressLength(ref pRule.localIpAddress);
            updateAddressLength(ref pRule.localIpAddressMask);
            updateAddressLength(ref pRule.newLocalIpAddress);
            return _nfsdkAddBindingRule(ref pRule, toHead);
        }

        public static NF_STATUS nfsdk_deleteBindingRules()
        {
            return _nfsdkDeleteBindingRules();
        }

        public static uint nfsdk_getDriverType()
        {
            return _nfsdkGetDriverType();
        }

        public static NF_STATUS nfsdk_clearUdpHashes()
        {
            return _nfsdkClearUdpHashes();
        }
    }
}
