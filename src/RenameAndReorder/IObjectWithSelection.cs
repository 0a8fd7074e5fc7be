/*
 * Lets the shell give the command its selected items and read them back.
 */
using System.Runtime.InteropServices;

namespace RenameAndReorder
{
    [Guid("1C9CD5BB-98E9-4491-A60F-31AACC72B83C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IObjectWithSelection
    {
        void SetSelection([MarshalAs(UnmanagedType.Interface)] IShellItemArray selection);
        /// <summary>
        /// Returns the stored selection, queried for the interface named by iid.
        /// </summary>
        void GetSelection(ref Guid iid, out IntPtr result);
    }
}
