/*
 * Declares the stream buffer recording composer's COM interface; every method uses PreserveSig, so
 * each returns the raw HRESULT instead of throwing, and callers must check for nonzero results
 * themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace DCut.Core
{
    [
     ComImport,
     System.Runtime.InteropServices.ComVisibleAttribute(true),
     Guid("9E259A9B-8815-42ae-B09F-221970B154FD"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
     ]
    public interface IStreamBufferRecComp
    {
        [PreserveSig]
        int Initialize(string targetFilename, string sourcefileName);

        [PreserveSig]
        int Append(string sourceFileName);

        [PreserveSig]
        int AppendEx(string sourceFileName, long startTime, long stopTime);

        [PreserveSig]
        int GetCurrentLength(out Int32 seconds);

        [PreserveSig]
        int Close();

        [PreserveSig]
        int Cancel();
    }
}
