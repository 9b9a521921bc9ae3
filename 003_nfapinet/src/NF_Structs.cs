using System.Runtime.InteropServices;

namespace nfapinet
{
    /// <summary>
    /// A filtering rule. The address and mask fields cross as 16-byte inline arrays; NFAPI brings
    /// shorter arrays, such as a 4-byte IPv4 address, to 16 bytes before passing the rule.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_RULE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localIpAddressMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] remoteIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] remoteIpAddressMask;
    }

    /// <summary>
    /// The rule that nfsdk_addRuleEx and nfsdk_setRulesEx take, with the same address fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_RULE_EX
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localIpAddressMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] remoteIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] remoteIpAddressMask;
    }

    /// <summary>
    /// Binds sockets whose local address matches localIpAddress under its mask to newLocalIpAddress.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_BINDING_RULE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localIpAddressMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] newLocalIpAddress;
    }

    /// <summary>
    /// A TCP connection. The addresses are socket addresses in fixed 28-byte arrays, enough for
    /// IPv6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_TCP_CONN_INFO
    {
        public uint processId;
        public byte direction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] public byte[] localAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] public byte[] remoteAddress;
    }

    /// <summary>
    /// A UDP socket: its owner and local address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_UDP_CONN_INFO
    {
        public uint processId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] public byte[] localAddress;
    }

    /// <summary>
    /// A UDP connect request: the socket's owner, its local address and the address it connects to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_UDP_CONN_REQUEST
    {
        public uint processId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] public byte[] localAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] public byte[] remoteAddress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NF_IP_PACKET_OPTIONS
    {
        public ushort ip_family;
        public uint ipHeaderSize;
    }

    /// <summary>
    /// Flow-control limits for incoming and outgoing data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_FLOWCTL_DATA
    {
        public ulong inLimit;
        public ulong outLimit;
    }

    /// <summary>
    /// Byte counts for incoming and outgoing data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_FLOWCTL_STAT
    {
        public ulong inBytes;
        public ulong outBytes;
    }
}
