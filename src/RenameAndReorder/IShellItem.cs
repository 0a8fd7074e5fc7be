/*
 * Declares the shell's IShellItem COM interface by its IID, so shell item objects can be called
 * from managed code.
 */
using System.Runtime.InteropServices;

namespace RenameAndReorder
{
    /// <summary>
    /// Members follow vtable order, and COM calls go by slot.
    /// </summary>
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, [Out] out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
}
