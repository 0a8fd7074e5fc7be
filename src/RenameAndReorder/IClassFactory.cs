/*
 * COM class-factory contract a host uses to create objects from this assembly and to keep the
 * server loaded.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenameAndReorder
{
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IClassFactory
    {
        /// <summary>
        /// PreserveSig hands back the int HRESULT as is, so failures reach callers as codes rather
        /// than exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance([In] IntPtr outer, ref Guid iid, out IntPtr result);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int LockServer([In, MarshalAs(UnmanagedType.Bool)] bool @lock);
    }
}
