/*
 * Declares an IUnknown-based COM interface that starts protection from a UTF-16 info string and
 * stops it.
 */
using System.Runtime.InteropServices;

namespace Jalvolor.Api.Interfaces;

[ComImport]
[ComVisible(true)]
[Guid("50726F74-4D6F-6E49-6E74-668B77F10BD3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISelfProtectionManager
{
    void start([In][MarshalAs(UnmanagedType.LPWStr)] string protectionInfo);
    void stop();
}
