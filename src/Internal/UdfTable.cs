using System.Runtime.InteropServices;

namespace Calteto.Sheets.Internal;

/// <summary>The pinned callback receiver for one embedded workbook.
/// The workbook must unregister its names before releasing this receiver.</summary>
internal sealed class UdfTable : IDisposable
{
    private readonly long _workbook;
    /// <summary>
    /// This field is deliberately not readonly. Free must mutate the field itself so IsAllocated
    /// turns false; on a defensive copy, a second Release would free the same handle again.
    /// </summary>
    private GCHandle _functions;

    internal UdfTable(long workbook)
    {
        _workbook = workbook;
        Functions = new UdfFunctions();
        _functions = GCHandle.Alloc(Functions);
    }

    ~UdfTable() => Release();

    internal UdfFunctions Functions { get; }

    internal IntPtr Cookie => GCHandle.ToIntPtr(_functions);

    internal bool Installed { get; set; }

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    /// <summary>Unregisters the workbook's names before the receiver is freed.
    /// A failed unregister is ignored and the receiver is freed regardless.</summary>
    private void Release()
    {
        if (!_functions.IsAllocated)
        {
            return;
        }

        try
        {
            CaltetoNative.UnregisterUdfNames(_workbook);
        }
        catch (CaltetoException)
        {
        }

        // Only CaltetoException is swallowed above. Any other exception escapes before this line
        // and leaves the handle allocated.
        _functions.Free();
    }
}
