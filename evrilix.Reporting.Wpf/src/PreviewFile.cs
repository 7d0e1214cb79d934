/*
 * Wraps a native storage handle for a preview file and chooses between two sets of P/Invoke
 * declarations, one per process bitness, that share export names. The constructor opens the file
 * and throws if no handle comes back. ConvertTo and Print pass the handle to native calls and hand
 * their return codes to LLException.CheckReturn. Close releases the handle and zeroes it, so
 * Dispose, the finalizer and repeated Close calls release it at most once. The bitness is worked
 * out from IntPtr.Size and cached in a static field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace evrilix.Reporting.Wpf
{
    internal class PreviewFile : IDisposable
    {
        private bool disposed;
        /// <summary>
        /// Zero means no open storage; Close checks this before releasing the handle and resets it
        /// afterwards.
        /// </summary>
        protected internal IntPtr fileHandle = IntPtr.Zero;
        /// <summary>
        /// Shared by all instances; it stays unknown until CurrentProcessType is first read
        /// successfully.
        /// </summary>
        static ProcessType currentProcessType = ProcessType.unknown;

        /// <summary>
        /// Private, so every instance must come from the filename constructor and start with an
        /// opened handle.
        /// </summary>
        private PreviewFile() { }

        public PreviewFile(string filename)
        {
            if (CurrentProcessType == ProcessType.pt32Bit)
            {
                // Opens read-only (third argument true) with a null temp path.
                fileHandle = NativeMethods.LlStgsysStorageOpen32(filename, null, true, true);
            }
            else
            {
                fileHandle = NativeMethods.LlStgsysStorageOpen64(filename, null, true, true);
            }

            // A zero handle means the native open failed, so a constructed instance always holds a
            // non-zero handle until it is closed.
            if (fileHandle == IntPtr.Zero)
            {
                throw new IOException(string.Format("Could not open file {0}", filename));
            }
        }

        public void ConvertTo(string targetName, int page)
        {
            // The target's extension without its dot picks the export format. The match is
            // case-sensitive, so "PNG" or "pdf" take the default branch and are passed on as
            // written.
            var format = Path.GetExtension(targetName).TrimStart(new[] { '.' });
            bool forceRange = true;
            switch (format)
            {
                case "emf": format = "PICTURE_EMF"; break;
                case "jpg": format = "PICTURE_JPEG"; break;
                case "png": format = "PICTURE_PNG"; break;
                case "tif": format = "PICTURE_MULTITIFF"; forceRange = false; break;
                default: forceRange = false; break;
            }

            // Single-image formats get a one-page range; "tif" maps to a multi-page format and
            // gets none. For example, "out.png" with page 3 gives
            // "PICTURE_PNG;Export.PageIndexRange=3-3".
            if (forceRange)
            {
                format += String.Format(";Export.PageIndexRange={0}-{0}", page);
            }

            if (CurrentProcessType == ProcessType.pt32Bit)
            {
                LLException.CheckReturn(NativeMethods.LlStgsysConvert32(fileHandle, targetName, format));
            }
            else
            {
                LLException.CheckReturn(NativeMethods.LlStgsysConvert64(fileHandle, targetName, format));
            }
        }

        public void Print()
        {
            if (CurrentProcessType == ProcessType.pt32Bit)
            {
                // Prints page indexes 1 through Int32.MaxValue, one copy, flag value 8, with no
                // printer names, message or parent window.
                LLException.CheckReturn(NativeMethods.LlStgsysPrint32(fileHandle, null, null, 1, Int32.MaxValue, 1, 8, null, IntPtr.Zero));
            }
            else
            {
                LLException.CheckReturn(NativeMethods.LlStgsysPrint64(fileHandle, null, null, 1, Int32.MaxValue, 1, 8, null, IntPtr.Zero));
            }
        }
        
        public void Close()
        {
            if (fileHandle != IntPtr.Zero)
            {
                if (CurrentProcessType == ProcessType.pt32Bit)
                {
                    NativeMethods.LlStgsysStorageClose32(fileHandle);
                }
                else
                {
                    NativeMethods.LlStgsysStorageClose64(fileHandle);
                }

                // Resetting the handle makes later Close or Dispose calls skip the native close.
                fileHandle = IntPtr.Zero;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization means the finalizer no longer runs once the handle has been
            // released explicitly.
            GC.SuppressFinalize(this);
        }

        #endregion

        ~PreviewFile()
        {
            // Passes false, but the handle is unmanaged, so it still gets closed on this path.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Close runs whatever the disposing flag says, because the only resource is the
                // native handle.
                Close();
                disposed = true;
            }
        }

        internal enum ProcessType
        {
            unknown = 0,
            pt32Bit = 1,
            pt64Bit = 2
        }

        /// <summary>
        /// A pointer size of 4 bytes means 32-bit and 8 bytes means 64-bit. Any other size throws
        /// and leaves the cache unknown, so every later read throws too.
        /// </summary>
        internal static ProcessType CurrentProcessType
        {
            get
            {
                // cache the process type
                if (currentProcessType != ProcessType.unknown)
                    return currentProcessType;

                switch (IntPtr.Size)
                {
                    case 4:
                        currentProcessType = ProcessType.pt32Bit;
                        break;
                    case 8:
                        currentProcessType = ProcessType.pt64Bit;
                        break;
                    default:
                        throw new PlatformNotSupportedException("This platform is not supported by List & Label.");
                }
                return currentProcessType;

            }
        }

        /// <summary>
        /// Each native function is declared twice with the same entry point: once against the
        /// library used in 32-bit processes and once against the one used in 64-bit processes.
        /// Callers pick a set through CurrentProcessType. Strings are marshalled as UTF-16 to the
        /// wide entry points.
        /// </summary>
        static class NativeMethods
        {
            private const string _cmls = "cmls29.dll";
            private const string _cxls = "cxls29.dll";

            [DllImport(_cmls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LlStgsysStorageOpenW")]
            public static extern IntPtr LlStgsysStorageOpen32([MarshalAs(UnmanagedType.LPWStr)] string lpszFilename, [MarshalAs(UnmanagedType.LPWStr)] string pszTempPath, [MarshalAs(UnmanagedType.Bool)] bool bReadOnly, [MarshalAs(UnmanagedType.Bool)] bool bOneJobTranslation);

            [DllImport(_cmls, ExactSpelling = true, EntryPoint = "LlStgsysStorageClose")]
            public static extern void LlStgsysStorageClose32(IntPtr hStg);

            [DllImport(_cmls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LlStgsysConvertW")]
            public static extern int LlStgsysConvert32(IntPtr hStg, [MarshalAs(UnmanagedType.LPWStr)] string pszDestFilename, [MarshalAs(UnmanagedType.LPWStr)] string pszFormat);

            [DllImport(_cmls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LlStgsysPrintW")]
            public static extern int LlStgsysPrint32(IntPtr hStg, [MarshalAs(UnmanagedType.LPWStr)] string pszPrinterName1, [MarshalAs(UnmanagedType.LPWStr)] string pszPrinterName2, int nStartPageIndex, int nEndPageIndex, int nCopies, int nFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszMessage, IntPtr hWndParent);

            [DllImport(_cmls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LsSetDebug")]
            public static extern int LsSetDebug32(int nEnable);


            [DllImport(_cxls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LlStgsysStorageOpenW")]
            public static extern IntPtr LlStgsysStorageOpen64([MarshalAs(UnmanagedType.LPWStr)] string lpszFilename, [MarshalAs(UnmanagedType.LPWStr)] string pszTempPath, [MarshalAs(UnmanagedType.Bool)] bool bReadOnly, [MarshalAs(UnmanagedType.Bool)] bool bOneJobTranslation);

            [DllImport(_cxls, ExactSpelling = true, EntryPoint = "LlStgsysStorageClose")]
            public static extern void LlStgsysStorageClose64(IntPtr hStg);

            [DllImport(_cxls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LlStgsysConvertW")]
            public static extern int LlStgsysConvert64(IntPtr hStg, [MarshalAs(UnmanagedType.LPWStr)] string pszDestFilename, [MarshalAs(UnmanagedType.LPWStr)] string pszFormat);

            [DllImport(_cxls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LlStgsysPrintW")]
            public static extern int LlStgsysPrint64(IntPtr hStg, [MarshalAs(UnmanagedType.LPWStr)] string pszPrinterName1, [MarshalAs(UnmanagedType.LPWStr)] string pszPrinterName2, int nStartPageIndex, int nEndPageIndex, int nCopies, int nFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszMessage, IntPtr hWndParent);

            [DllImport(_cxls, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "LsSetDebug")]
            public static extern int LsSetDebug64(int nEnable);
        }
    }
}
