/*
 * Declares the three COM interfaces that the consumer side exposes to the native library. Each one
 * is IUnknown-based with a fixed GUID, so method order and signatures must match the native
 * definitions exactly.
 */
using ConfigManagerApi.Constants;
using System.Runtime.InteropServices;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Internal.Constants;

namespace ConfigManagerApi.Interfaces.Consumer
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-436F-6E73-756D00000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMConsumer
    {
        /// <summary>
        /// Follows a buffer-size handshake: the size travels through the pointer in both
        /// directions.
        /// </summary>
        void getName([In] IntPtr buffer, [In][Out] IntPtr bufferSize);
    }


    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4465-6275-674362000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMDebugLogCallback
    {
        /// <summary>
        /// The severity crosses as a 32-bit unsigned value and the message as a UTF-16 string.
        /// </summary>
        void logMessage([In][MarshalAs(UnmanagedType.U4)] DebugLogSeverity messageSeverity, [In][MarshalAs(UnmanagedType.LPWStr)] string message);
    }

    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4576-656E-747300000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMEvents
    {
        /// <summary>
        /// Receives an event object whose ID and data are read through its own methods.
        /// </summary>
        void onEvent([In][MarshalAs(UnmanagedType.Interface)] ICMEvent eventObject);
    }
}
