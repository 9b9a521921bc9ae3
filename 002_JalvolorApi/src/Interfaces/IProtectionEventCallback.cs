namespace Jalvolor.Api.Interfaces;

using System.Runtime.InteropServices;
using usl.com;

/// <summary>
/// Interface of the protection event callback.
/// </summary>
[ComImport]
[ComVisible(true)]
[Guid("50726F74-4D6F-6E49-6E74-668B77F10BD5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectionEventCallback
{
    /// <summary>
    /// Callback routine which will be called by the ProtectionMon native component when kernel ProtectionMon
    /// engine will see blocked resource matching either filesystem, registry or process resource that is protected by the
    /// self-protection initiated by <see cref="ISelfProtectionManager.start"/>.
    /// </summary>
    /// <param name="protectionEvent">The protection event raised by the native component.</param>
    void onProtectionEvent([In][MarshalAs(UnmanagedType.Interface)] IProtectionEvent protectionEvent);
}
