/*
 * Stores and reads configuration by GUID. Reading uses an in/out 64-bit size: the caller can pass
 * a null buffer to learn the size, then call again with a buffer.
 */
using ConfigManagerApi.Internal.Constants;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4366-6744-617461000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMConfigurationData
    {
        void updateConfiguration(
            [In] ref Guid configId, 
            [In][MarshalAs(UnmanagedType.LPWStr)] string data);

        void getConfiguration(
            [In] ref Guid configId, 
            [In] IntPtr buffer,
            [In][Out][MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
