// Stand-in declaration: the dvr2wmv interop types of the third-party dvr-ms to wmv converter, with
// the members DvrmsCompressor and FilePropertyProvider call. The native object behind them is the
// stand-in in stubs/native (libole32.so); its vtable follows the order declared here.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace dvr2wmv
{
    [ComImport, Guid("3B6D1C5E-6A1F-4C1B-9D7E-2C4F8A0B9E11"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICDvr2WMV
    {
        void Initialize();
        void Dispose();
        string SourceFile { set; }
        string DestFile { set; }
        string Profile { set; }
        int CompatibilityMode { set; }
        uint TraceLevel { set; }
        long Duration { get; }
        long CurrentPosition { get; }
        int IsFinished { get; }
        int TwoPass { get; }
        string Title { get; }
        string Genre { get; }
        string SubTitle { get; }
        string SubTitleDescription { get; }
        void StartConversion();
        void StopConversion();
    }

    [ComImport, Guid("3B6D1C5E-6A1F-4C1B-9D7E-2C4F8A0B9E12"), ClassInterface(ClassInterfaceType.None)]
    public class CCDvr2WMVClass : ICDvr2WMV
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Initialize();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Dispose();
        public virtual extern string SourceFile { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
        public virtual extern string DestFile { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
        public virtual extern string Profile { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
        public virtual extern int CompatibilityMode { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
        public virtual extern uint TraceLevel { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
        public virtual extern long Duration { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern long CurrentPosition { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern int IsFinished { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern int TwoPass { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern string Title { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern string Genre { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern string SubTitle { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        public virtual extern string SubTitleDescription { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void StartConversion();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void StopConversion();
    }
}
