/*
 * Lets the host give a command its verb name and a property bag, kept as a raw pointer.
 */
using System.Runtime.InteropServices;

namespace RenameAndReorder
{
    [Guid("85075ACF-231F-40EA-9610-D26B7B58F638")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IInitializeCommand
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr propertyBag);
    }
}
