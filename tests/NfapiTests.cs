/*
 * Runs NFAPI against the native library built with the tests. Covered are the register, init and
 * free lifecycle, init failures, the forwarder's routing, TCP and UDP connection info and byte
 * counts, rule padding, flow control and process name lookups. Because NFAPI's state is shared,
 * each test uses its own driver name and connection ids, and the routing test puts the TCP proxy
 * flag back in a finally block. RecordingHandler turns each event into a string, so event order is
 * checked with one list comparison.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using nfapinet;

namespace Tests;

/// <summary>
/// NFAPI's state is static and shared, so all its tests sit in this one class: one collection,
/// run one after another. NFAPI loads the stand-in nfsdk.dll that the test project builds.
/// </summary>
public class NfapiTests
{
    private const NF_STATUS Success = NF_STATUS.NF_STATUS_SUCCESS;
    private const NF_STATUS Fail = NF_STATUS.NF_STATUS_FAIL;

    /// <summary>
    /// Each entry records the method name, the connection id and, for some events, the process id
    /// or the length; that is all the assertions compare.
    /// </summary>
    private sealed class RecordingHandler : NF_EventHandler
    {
        public List<string> Events { get; } = [];

        public void threadStart() => Events.Add("threadStart");
        public void threadEnd() => Events.Add("threadEnd");
        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo) => Events.Add($"tcpConnectRequest {id}");
        public void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo) => Events.Add($"tcpConnected {id} {pConnInfo.processId}");
        public void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo) => Events.Add($"tcpClosed {id}");
        public void tcpReceive(ulong id, IntPtr buf, int len) => Events.Add($"tcpReceive {id} {len}");
        public void tcpSend(ulong id, IntPtr buf, int len) => Events.Add($"tcpSend {id} {len}");
        public void tcpCanReceive(ulong id) => Events.Add($"tcpCanReceive {id}");
        public void tcpCanSend(ulong id) => Events.Add($"tcpCanSend {id}");
        public void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo) => Events.Add($"udpCreated {id} {pConnInfo.processId}");
        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq) => Events.Add($"udpConnectRequest {id}");
        public void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo) => Events.Add($"udpClosed {id}");
        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => Events.Add($"udpReceive {id} {len}");
        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => Events.Add($"udpSend {id} {len}");
        public void udpCanReceive(ulong id) => Events.Add($"udpCanReceive {id}");
        public void udpCanSend(ulong id) => Events.Add($"udpCanSend {id}");
    }

    /// <summary>An IPv4 socket address, 127.0.0.last, in the 28 bytes the connection structs hold.</summary>
    private static byte[] Address(byte last)
    {
        // All 28 bytes start at zero. Byte 0 is set to 2, and bytes 4 to 7 hold the address, so
        // 127 goes to byte 4 and the last octet to byte 7.
        var address = new byte[28];
        address[0] = 2;
        address[4] = 127;
        address[7] = last;
        return address;
    }

    private static NF_TCP_CONN_INFO TcpInfo(uint processId) =>
        new() { processId = processId, direction = 1, localAddress = Address(1), remoteAddress = Address(2) };

    /// <summary>
    /// The memory is left uninitialised. The calls that use it are checked only for their status
    /// and the byte counts they produce, never for the content.
    /// </summary>
    private static void WithBuffer(int length, Action<IntPtr> action)
    {
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            action(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void InitAndFree_RunTheDriverLifecycle()
    {
        var handler = new RecordingHandler();
        var calls = new List<string>();
        // A driver is registered under a name before nfsdk_init uses that name.
        Assert.Equal(Success, NFAPI.nfsdk_registerDriver("lifecycle"));

        var status = NFAPI.nfsdk_init("lifecycle", handler, name => calls.Add("start " + name), (_, message) => calls.Add("error " + message));
        Assert.Equal(Success, status);
        // nfsdk_init calls the start callback with the driver name, and the handler receives
        // threadStart once; the error callback is never called.
        Assert.Equal(new[] { "start lifecycle" }, calls);
        Assert.Equal(new[] { "threadStart" }, handler.Events);
        Assert.NotNull(NFAPI.ProtocolFilters);

        // nfsdk_free calls the stop callback and the handler receives threadEnd, after which the
        // name can be unregistered.
        NFAPI.nfsdk_free("lifecycle", name => calls.Add("stop " + name), (_, message) => calls.Add("error " + message));
        Assert.Equal(new[] { "threadStart", "threadEnd" }, handler.Events);
        Assert.Equal(new[] { "start lifecycle", "stop lifecycle" }, calls);
        Assert.Equal(Success, NFAPI.nfsdk_unRegisterDriver("lifecycle"));
    }

    [Fact]
    public void Init_Failures()
    {
        var handler = new RecordingHandler();
        // An unregistered name fails init, and the handler receives nothing, not even threadStart.
        Assert.Equal(Fail, NFAPI.nfsdk_init("never-registered", handler, _ => { }, (_, _) => { }));
        Assert.Empty(handler.Events);

        var errors = new List<Exception>();
        var thrown = new InvalidOperationException("driver missing");
        // An exception from the start callback doesn't escape nfsdk_init. The same instance goes
        // to the error callback, and init returns Fail.
        Assert.Equal(Fail, NFAPI.nfsdk_init("never-registered", handler, _ => throw thrown, (e, _) => errors.Add(e)));
        Assert.Equal(new[] { thrown }, errors);
    }

    [Fact]
    public void Forwarder_HandsEventsToTheHandler_OrToProtocolFilters()
    {
        var handler = new RecordingHandler();
        NFAPI.nfsdk_registerDriver("events");
        Assert.Equal(Success, NFAPI.nfsdk_init("events", handler, _ => { }, (_, _) => { }));

        // Calling the forwarder's entries directly shows that nfsdk_init installed the handler:
        // each event arrives with its arguments.
        NF_EventHandlerFwd.tcpReceive(7, IntPtr.Zero, 3);
        NF_EventHandlerFwd.udpCreated(8, new NF_UDP_CONN_INFO { processId = 9, localAddress = Address(1) });
        Assert.Equal(new[] { "threadStart", "tcpReceive 7 3", "udpCreated 8 9" }, handler.Events);

        // While the TCP flag is set, tcpConnected goes to ProtocolFilters, so the handler's list
        // stays at three entries. The finally block clears the flag again so that later tests see
        // normal routing.
        NFAPI.ProxyToProtocolFiltersTcp = true;
        try
        {
            NF_EventHandlerFwd.tcpConnected(400, TcpInfo(4321));
        }
        finally
        {
            NFAPI.ProxyToProtocolFiltersTcp = false;
        }

        Assert.Equal(3, handler.Events.Count);
        var info = new NF_TCP_CONN_INFO();
        // After ProtocolFilters handles the event, connection 400 answers nfsdk_getTCPConnInfo
        // with process id 4321 and the remote address from TcpInfo.
        Assert.Equal(Success, NFAPI.nfsdk_getTCPConnInfo(400, ref info));
        Assert.Equal(4321u, info.processId);
        Assert.Equal(Address(2), info.remoteAddress);

        NFAPI.nfsdk_tcpClose(400);
        NFAPI.nfsdk_free("events", _ => { }, (_, _) => { });
    }

    [Fact]
    public void Tcp_ConnectionInfoStatsAndClose()
    {
        var sent = TcpInfo(1234);
        // Completing the connect request makes id 100 known, and its fields come back unchanged.
        Assert.Equal(Success, NFAPI.nfsdk_completeTCPConnectRequest(100, ref sent));

        var info = new NF_TCP_CONN_INFO();
        Assert.Equal(Success, NFAPI.nfsdk_getTCPConnInfo(100, ref info));
        Assert.Equal(1234u, info.processId);
        Assert.Equal(1, info.direction);
        Assert.Equal(sent.localAddress, info.localAddress);
        Assert.Equal(sent.remoteAddress, info.remoteAddress);

        WithBuffer(5, buffer =>
        {
            // Posting a send and a receive counts bytes per direction: the 3 received go to
            // inBytes, the 5 sent to outBytes.
            Assert.Equal(Success, NFAPI.nfsdk_tcpPostSend(100, buffer, 5));
            Assert.Equal(Success, NFAPI.nfsdk_tcpPostReceive(100, buffer, 3));
        });
        var stat = new NF_FLOWCTL_STAT();
        Assert.Equal(Success, NFAPI.nfsdk_getTCPStat(100, ref stat));
        Assert.Equal((3ul, 5ul), (stat.inBytes, stat.outBytes));

        Assert.Equal(Success, NFAPI.nfsdk_tcpSetSockOpt(100, NFAPI.NF_SOCKET_OPTIONS.TCP_SOCKET_NODELAY, true));
        Assert.Equal(Success, NFAPI.nfsdk_tcpClose(100));
        // After close, id 100 is unknown, so both the info query and setting an option fail.
        Assert.Equal(Fail, NFAPI.nfsdk_getTCPConnInfo(100, ref info));
        Assert.Equal(Fail, NFAPI.nfsdk_tcpSetSockOpt(100, NFAPI.NF_SOCKET_OPTIONS.TCP_SOCKET_NODELAY, true));
    }

    [Fact]
    public void Udp_ConnectionInfoAndStats()
    {
        var request = new NF_UDP_CONN_REQUEST { processId = 55, localAddress = Address(3), remoteAddress = Address(4) };
        // Completing a UDP connect request makes id 200 known with its process id and local
        // address.
        Assert.Equal(Success, NFAPI.nfsdk_completeUDPConnectRequest(200, ref request));

        var info = new NF_UDP_CONN_INFO();
        Assert.Equal(Success, NFAPI.nfsdk_getUDPConnInfo(200, ref info));
        Assert.Equal(55u, info.processId);
        Assert.Equal(Address(3), info.localAddress);

        WithBuffer(28, remote =>
        {
            // udpPostSend and udpPostReceive take the remote address as a pointer, so the 28 bytes
            // are copied into unmanaged memory first.
            Marshal.Copy(Address(4), 0, remote, 28);
            WithBuffer(7, buffer =>
            {
                Assert.Equal(Success, NFAPI.nfsdk_udpPostSend(200, remote, buffer, 7, IntPtr.Zero));
                Assert.Equal(Success, NFAPI.nfsdk_udpPostReceive(200, remote, buffer, 2, IntPtr.Zero));
                // An id whose connect request was never completed fails.
                Assert.Equal(Fail, NFAPI.nfsdk_udpPostSend(201, remote, buffer, 7, IntPtr.Zero));
            });
        });
        var stat = new NF_FLOWCTL_STAT();
        Assert.Equal(Success, NFAPI.nfsdk_getUDPStat(200, ref stat));
        // The 2 received go to inBytes and the 7 sent to outBytes. The failed send to 201 adds
        // nothing to connection 200.
        Assert.Equal((2ul, 7ul), (stat.inBytes, stat.outBytes));
    }

    [Fact]
    public void Rules_ShortAndMissingAddressesArePadded()
    {
        // The rule carries only a 4-byte address and leaves its other arrays null. NFAPI brings
        // them to the 16 bytes the struct marshals, and setRules also accepts an all-default rule.
        var rule = new NF_RULE { remoteIpAddress = [127, 0, 0, 1] };
        Assert.Equal(Success, NFAPI.nfsdk_addRule(rule, 1));
        Assert.Equal(Success, NFAPI.nfsdk_setRules([rule, new NF_RULE { localIpAddress = [10, 0, 0, 1] }, new NF_RULE()]));
        Assert.Equal(Success, NFAPI.nfsdk_deleteRules());

        // A binding rule with only newLocalIpAddress set is accepted the same way.
        Assert.Equal(Success, NFAPI.nfsdk_addBindingRule(new NF_BINDING_RULE { newLocalIpAddress = [10, 0, 0, 2] }, 0));
        Assert.Equal(Success, NFAPI.nfsdk_deleteBindingRules());
    }

    [Fact]
    public void FlowControl_AddsUpTheBoundConnection()
    {
        var limits = new NF_FLOWCTL_DATA { inLimit = 1000, outLimit = 2000 };
        uint handle = 0;
        // The handle comes back through the ref parameter and names this flow control in the later
        // calls.
        Assert.Equal(Success, NFAPI.nfsdk_addFlowCtl(ref limits, ref handle));
        var connection = TcpInfo(1);
        NFAPI.nfsdk_completeTCPConnectRequest(300, ref connection);
        Assert.Equal(Success, NFAPI.nfsdk_setTCPFlowCtl(300, handle));

        // The ten bytes sent on the bound connection show up as the flow control's outBytes.
        // Nothing was received, so inBytes stays 0.
        WithBuffer(10, buffer => NFAPI.nfsdk_tcpPostSend(300, buffer, 10));
        var stat = new NF_FLOWCTL_STAT();
        Assert.Equal(Success, NFAPI.nfsdk_getFlowCtlStat(handle, ref stat));
        Assert.Equal((0ul, 10ul), (stat.inBytes, stat.outBytes));

        limits.outLimit = 500;
        Assert.Equal(Success, NFAPI.nfsdk_modifyFlowCtl(handle, ref limits));
        Assert.Equal(Success, NFAPI.nfsdk_deleteFlowCtl(handle));
        // Once deleted, the handle is unknown and its stats query fails.
        Assert.Equal(Fail, NFAPI.nfsdk_getFlowCtlStat(handle, ref stat));
        NFAPI.nfsdk_tcpClose(300);
    }

    [Fact]
    public void ProcessNames()
    {
        var self = Process.GetCurrentProcess();

        // Both lookups return the same name as Process.ProcessName for the running test process.
        Assert.Equal(self.ProcessName, NFAPI.nfsdk_getProcessName((uint)self.Id));
        Assert.Equal(self.ProcessName, NFAPI.nfsdk_getProcessNameFromKernel((uint)self.Id));
        // For process id int.MaxValue, nfsdk_getProcessName answers System.
        Assert.Equal("System", NFAPI.nfsdk_getProcessName(int.MaxValue));
    }
}
