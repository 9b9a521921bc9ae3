using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Interface for events passed from library to consumer object during initialization. 
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("504D6569-6E74-6645-7665-6E74733B3B01")]
    public interface IPmEvents
    {
        /// <summary>
        /// Function called by library anytime event is published. The caller is responsible for freeing allocated memory.
        /// </summary>
        /// <param name="eventObject">COM pointer to interface implementing <see cref="IPmEvent"/> interface.</param>
        void onEvent(
            [In, MarshalAs(UnmanagedType.Interface)]
            IPmEvent eventObject);
    }
}
