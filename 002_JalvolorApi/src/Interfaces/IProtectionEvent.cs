namespace Jalvolor.Api.Interfaces;

using System.Runtime.InteropServices;
using usl.com;
using Constants;
using Model;

/// <summary>
/// Interface of the protection event, documentation is provided for each method.
/// </summary>
[ComImport]
[ComVisible(true)]
[Guid("50726F74-4D6F-6E49-6E74-668B77F10BD6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectionEvent
{
    /// <summary>
    /// The event type of the object that implements this interface.
    /// </summary>
    /// <param name="eventType">
    /// Gets the event type of the object that implements this interface.
    /// </param>
    void getEventType(out ProtectionEventType eventType);

    /// <summary>
    /// Copies protection event about a kernel blocking request to a file system, registry or process.
    /// </summary>
    /// <param name="buffer">
    /// A buffer to receive the event as UTF-16 JSON, caller is responsible for passing the right buffer length.
    /// </param>
    /// <param name="bufferSize">
    /// The capacity of the buffer in 16-bit units.
    /// Receives the actual length on success, or the required length when the buffer is too small.
    /// </param>
    /// <remarks>
    /// Fails with <see cref="JalvolorResults.E_BUFFER_TOO_SMALL"/> when the buffer is too small.
    /// </remarks>
    void getEventData([In] nint buffer, [In][Out][MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
}
