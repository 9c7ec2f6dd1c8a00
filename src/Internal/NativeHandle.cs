using System.Runtime.InteropServices;

namespace Calteto.Sheets.Internal;

/// <summary>Base for the opaque native objects; reports invalid when NULL.</summary>
internal abstract class NativeHandle : SafeHandle
{
    /// <summary>
    /// The handle starts invalid. A value of 0 keeps it invalid, so it is never released.
    /// </summary>
    protected NativeHandle(long value) : base(IntPtr.Zero, ownsHandle: true)
    {
        SetHandle(new IntPtr(value));
    }

    internal long Value => handle.ToInt64();

    public override bool IsInvalid => handle == IntPtr.Zero;
}
