/*
 * Describes one event: a GUID identifying its type, plus data read with a two-step size-then-fill
 * buffer call.
 */
using ConfigManagerApi.Internal.Constants;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4576-656E-740000000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMEvent
    {
        void getEventId(out Guid eventId);

        void getEventData(
            [In] IntPtr buffer,
            [In][Out][MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
