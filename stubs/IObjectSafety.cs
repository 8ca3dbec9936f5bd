// Stand-in declaration: the IObjectSafetyTLB interop type of Windows' IObjectSafety interface,
// declared here with the signatures DCutControl implements.
using System;
using System.Runtime.InteropServices;

namespace IObjectSafetyTLB
{
    [ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        void GetInterfaceSafetyOptions(Int32 riid, ref Int32 pdwSupportedOptions, ref Int32 pdwEnabledOptions);

        void SetInterfaceSafetyOptions(Int32 riid, Int32 dwOptionsSetMask, Int32 dwEnabledOptions);
    }
}
