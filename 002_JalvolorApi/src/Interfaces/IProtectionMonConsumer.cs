namespace Jalvolor.Api.Interfaces;

using Constants;
using System;
using System.Runtime.InteropServices;
using usl.com;


/// <summary>
/// Consumer of the ProtectionMon native library. Supplies the consumer name to the native library.
/// </summary>
[ComImport]
[ComVisible(true)]
[Guid("50726F74-4D6F-6E49-6E74-668B77F10BD2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectionMonConsumer
{
    /// <summary>
    /// Returns the name's length in UTF-16 units with no terminator; a null or too-small buffer
    /// fails with E_BUFFER_TOO_SMALL and reports the required size.
    /// </summary>
    void getName([In] nint buffer, [MarshalAs(UnmanagedType.U8), In, Out] ref ulong bufferSize);
}
