using System;
using System.Collections.Generic;
using System.IO;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.IO
{
    /// <summary>
    /// Writes a workbook one row at a time, without materialising a model.
    ///
    /// The contract is one sheet: <see cref="StartSheet"/> once, then every row in order, then
    /// <see cref="Finish"/>.
    /// <code>
    /// using var writer = new StreamWorkbook(path);
    /// int header = writer.AddStyle(new StreamStyle { Bold = true });
    /// writer.StartSheet("Report");
    /// writer.StartRow(0).AddText("Sales", header).AddText("Qty", header).Commit();
    /// int rowIndex = 1;
    /// foreach (var r in records)
    /// {
    ///     writer.StartRow(rowIndex).AddText(r.Name).AddNumber(r.Qty).Commit();
    ///     rowIndex++;
    /// }
    /// writer.Finish();
    /// </code>
    /// </summary>
    public sealed class StreamWorkbook : IDisposable
    {
        private readonly StreamHandle _handle;
        private readonly StreamRow _rowBuilder;
        /// <summary>
        /// A record has value equality, so two separately built styles with equal fields find the
        /// same entry.
        /// </summary>
        private readonly Dictionary<StreamStyle, int> _styleIndex = new();
        private bool _finished;
        private bool _closed;
        private bool _sheetOpen;

        /// <summary>One more than the highest style index handed out so far.</summary>
        internal int StyleCount { get; private set; } = 1;

        static StreamWorkbook()
        {
            // The native library is loaded before the first StreamCreate or any other native call
            // on this type.
            CaltetoNative.Load();
        }

        /// <summary>Start writing <paramref name="path"/>.</summary>
        public StreamWorkbook(string path) : this(CaltetoNative.StreamCreate(Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path))))) { }

        private StreamWorkbook(long handle)
        {
            _handle = new StreamHandle(handle);
            _rowBuilder = new StreamRow(this);
        }

        /// <summary>
        /// Register a cell style and return its index for <see cref="StreamRow"/>'s style parameters.
        /// Identical styles share an index, so callers need not deduplicate them: register once per
        /// distinct style and reuse the result.
        /// </summary>
        public int AddStyle(StreamStyle style)
        {
            CheckUsable();
            if (_styleIndex.TryGetValue(style, out int existing))
            {
                return existing;
            }
            int index = CaltetoNative.StreamAddStyle(_handle, style.NumberFormat, style.Bold, style.Italic);
            _styleIndex[style] = index;
            // Max keeps the count from ever shrinking, whatever order the native side hands out
            // indexes in.
            StyleCount = Math.Max(StyleCount, index + 1);
            return index;
        }

        /// <summary>Begin the workbook's one sheet. Call once, before any <see cref="StreamRow"/>.</summary>
        public void StartSheet(string name)
        {
            CheckUsable();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("sheet name must not be null or empty");
            }
            CaltetoNative.StreamStartSheet(_handle, name);
            // Rows are refused until this flag is set, so StartRow always follows StartSheet.
            _sheetOpen = true;
        }

        /// <summary>
        /// Begin the row at zero-based <paramref name="index"/>. The returned builder is reused across
        /// calls, so finish with <see cref="StreamRow.Commit"/> before asking for the next row, and do
        /// not keep a reference past that.
        /// </summary>
        public StreamRow StartRow(int index)
        {
            CheckUsable();
            if (!_sheetOpen)
            {
                throw new InvalidOperationException("call startSheet before writing rows");
            }
            if (index < 0)
            {
                throw new ArgumentException("row must not be negative: " + index);
            }
            return _rowBuilder.Reset(index);
        }

        /// <summary>
        /// Close the file and release the native handle. Further calls are refused with an
        /// <see cref="ObjectDisposedException"/>.
        /// </summary>
        public void Finish()
        {
            // If StreamFinish throws, _finished and _closed stay false, so Dispose still tries to
            // finish and then releases the handle.
            CheckUsable();
            CaltetoNative.StreamFinish(_handle);
            _finished = true;
            _closed = true;
            _handle.Dispose();
        }

        /// <summary>
        /// Releases the native handle. Safe after <see cref="Finish"/>. Safe to call more than once.
        /// A writer that was not finished yet is finished first.
        /// </summary>
        public void Dispose()
        {
            if (_closed)
            {
                return;
            }
            try
            {
                // Disposing without Finish still finishes the file, so a using block produces a
                // complete file.
                if (!_finished)
                {
                    CaltetoNative.StreamFinish(_handle);
                    _finished = true;
                }
            }
            finally
            {
                // This runs in finally, so the handle is released and the writer marked closed
                // even when finishing throws.
                _closed = true;
                _handle.Dispose();
            }
        }

        /// <summary>True once the file has been finished.</summary>
        public bool IsFinished => _finished;

        internal void CommitRow(StreamRow builder)
        {
            CheckUsable();
            // CellCount is passed because the reused arrays are longer than the live data and may
            // hold entries from earlier rows.
            CaltetoNative.StreamWriteRow(_handle, builder.RowIndex, builder.Meta,
                                       builder.Numbers, builder.Strings, builder.CellCount);
        }

        private void CheckUsable()
        {
            if (_closed)
            {
                throw new ObjectDisposedException(nameof(StreamWorkbook), "streaming workbook is closed");
            }
        }

        private sealed class StreamHandle : NativeHandle
        {
            internal StreamHandle(long value) : base(value) { }

            protected override bool ReleaseHandle()
            {
                try
                {
                    CaltetoNative.StreamClose(Value);
                    return true;
                }
                catch (CaltetoException)
                {
                    // A failed close reports false rather than letting the exception leave the
                    // release path.
                    return false;
                }
            }
        }
    }
}
