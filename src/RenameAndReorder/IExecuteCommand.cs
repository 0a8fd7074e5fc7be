/*
 * Shell command contract: the host passes invocation context through the setters, then calls
 * Execute.
 */
using System.Runtime.InteropServices;

namespace RenameAndReorder
{
    [Guid("7F9185B0-CB92-43C5-80A9-92277A4F7B54")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IExecuteCommand
    {
        /// <summary>
        /// Method order defines the vtable slots, so reordering or inserting members breaks native
        /// callers.
        /// </summary>
        void SetKeyState(uint keyState);
        void SetParameters([MarshalAs(UnmanagedType.LPWStr)] string parameters);
        void SetPosition(NativePoint point);
        void SetShowWindow(int show);
        void SetNoShowUI([MarshalAs(UnmanagedType.Bool)] bool noShow);
        void SetDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void Execute();
    }
}
