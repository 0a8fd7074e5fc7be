/*
 * Shell-owned item collection, imported rather than implemented here; callers read GetCount, then
 * fetch each item by index with GetItemAt.
 */
using System.Runtime.InteropServices;

namespace RenameAndReorder
{
    [ComImport]
    [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemArray
    {
        /// <summary>
        /// Member order mirrors the native vtable; moving or removing an entry shifts every later
        /// slot.
        /// </summary>
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, [Out] out IntPtr result);
        void GetPropertyStore(int flags, ref Guid iid, [Out] out IntPtr result);
        void GetPropertyDescriptionList(IntPtr key, ref Guid iid, [Out] out IntPtr result);
        void GetAttributes(int flags, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
        void EnumItems([Out] out IntPtr enumerator);
    }
}
