using pm.api.constants;
using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Interface for event object passed into library event handler function <see cref="IPmEvents.onEvent(IPmEvent)"/>.
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("504D6569-6E74-6645-7665-6E74733A0101")]
    public interface IPmEvent
    {
        /// <summary>
        /// Retrieves event identifier.
        /// </summary>
        /// <param name="eventId">GUID of the event</param>
        void getEventId(
            [In, Out]
            ref Guid eventId
        );

        /// <summary>
        /// Retrieves event payload. For events providing data, 'bufferSize' is first called once to obtain data length, consumer should allocate buffer accordingly and then call this function again with allocated buffer.
        /// </summary>
        /// <param name="buffer">Buffer to be filled with event data. Can be 0 for initial call when getting 'bufferSize'.</param>
        /// <param name="bufferSize">Size of the buffer. On input, length of provided buffer. On output, actual number of bytes written. Returns a required buffer size when function returns <see cref="HRESULT.PM_E_BUFFER_TOO_SMALL"/></param>
        void getEventData(
            [In]
            IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)]
            ref UInt64 bufferSize);
    }
}
