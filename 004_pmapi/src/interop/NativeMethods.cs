using pm.api.interfaces;
using System.Runtime.InteropServices;

namespace pm.api.interop
{
    /// <summary>
    /// Delegate types for the two exported functions resolved through LibraryLoader.LoadFunction.
    /// Both return an int HRESULT, and only PM_S_OK is treated as success by PmApi.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Function prototype decleration for pm_initializeLibrary()
        /// </summary>
        /// <remarks> 
        /// Function prototypes are annoted with [return: MarshalAs(UnmanagedType.Error)] attribute to significate that
        /// return value should be handled as HRESULT.  
        /// 
        /// This function block library until it is unloaded via DllMain or pm_finalizeLibrary and should be called within
        /// a separate thread.
        /// </remarks>
        /// <param name="libraryConsumer">Library consumer instance</param>
        /// <param name="pmLibrary">Loaded library instance</param>
        /// <returns>Reterns an HRESULT, i.e. S_OK on success.</returns>
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int pm_initializeLibrary(
            [In]
            [MarshalAs(UnmanagedType.Interface)]
            IPmConsumer libraryConsumer,
            [In, Out]
            [MarshalAs(UnmanagedType.Interface)]
            ref IPmLibrary pmLibrary
            );

        /// <summary>
        /// Function prototype decleration for pm_finalizeLibrary()
        /// </summary>
        /// <remarks> 
        /// Function prototypes are annoted with [return: MarshalAs(UnmanagedType.Error)] attribute to significate that
        /// return value should be handled as HRESULT.  
        /// 
        /// This function unblocks pm_initializeLibray().
        /// </remarks>
        /// <returns>Reterns an HRESULT, i.e. S_OK on success.</returns>
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int pm_finalizeLibrary();
    }
}
