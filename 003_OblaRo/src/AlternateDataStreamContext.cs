/*
 * Pairs an open file handle with a native context pointer, which the constructor always starts at
 * IntPtr.Zero.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace OblaRo
{
    public class AlternateDataStreamContext
    {
        public SafeFileHandle hFile;
        public IntPtr Context;

        public AlternateDataStreamContext(SafeFileHandle Value)
        {
            hFile = Value;
            Context = IntPtr.Zero;
        }
    }
}
