/*
 * The native library's control interface: it starts from a single UTF-16 parameter string and
 * stops through uninitialize.
 */
using System.Runtime.InteropServices;
using ConfigManagerApi.Internal.Constants;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4C69-6272-617279000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMLibrary
    {
        void initialize(
            [In][MarshalAs(UnmanagedType.LPWStr)] string parameters);

        void uninitialize();
    }
}
