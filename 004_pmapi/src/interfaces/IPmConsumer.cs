using pm.api.impl;
using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Interface for the consumer object which is passed into library during library initialization.
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("504D6569-6E74-6643-6F6E-73756D3A3A01")]
    public interface IPmConsumer
    {
        /// <summary>
        /// Get consumer defined name.
        /// </summary>
        /// <remarks>
        /// This function is called by library sometimes when consumer name is needed. Consumer should provide its
        /// name in buffer. If buffer is too small, consumer should set bufferSize to required size and return an error code
        /// as defined in <see cref="constants.HRESULT"/>.
        /// </remarks>
        /// <param name="buffer">Pre-allocated buffer for writing consumer name.</param>
        /// <param name="bufferSize">Initial buffer size and returned number of bytes actually copied.</param>
        void getName(
            [In]
            IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)]
            ref UInt64 bufferSize);
    }
}
