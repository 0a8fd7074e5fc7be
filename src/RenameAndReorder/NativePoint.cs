/*
 * Point passed to SetPosition; its X-then-Y field order forms the native layout.
 */
namespace RenameAndReorder
{
    public struct NativePoint
    {
        public int X;
        public int Y;
    }
}
