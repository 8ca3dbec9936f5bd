// Stand-in declaration: the SBE interop types of Windows' stream buffer engine and Windows Media
// format SDK, with the members DvrmsFileCutter and WMFSDKFunctions call. The native objects behind
// them are the stand-ins in stubs/native (libole32.so, libWMVCore.so); their vtables follow the
// order declared here.
using System.Runtime.InteropServices;

namespace SBE
{
    public enum WMT_ATTR_DATATYPE
    {
        WMT_TYPE_DWORD = 0,
        WMT_TYPE_STRING = 1,
        WMT_TYPE_BINARY = 2,
        WMT_TYPE_BOOL = 3,
        WMT_TYPE_QWORD = 4,
        WMT_TYPE_WORD = 5,
        WMT_TYPE_GUID = 6
    }

    public enum STREAMBUFFER_ATTR_DATATYPE
    {
        STREAMBUFFER_TYPE_DWORD = 0,
        STREAMBUFFER_TYPE_STRING = 1,
        STREAMBUFFER_TYPE_BINARY = 2,
        STREAMBUFFER_TYPE_BOOL = 3,
        STREAMBUFFER_TYPE_QWORD = 4,
        STREAMBUFFER_TYPE_WORD = 5,
        STREAMBUFFER_TYPE_GUID = 6
    }

    [ComImport, Guid("16CA4E03-FE69-4705-BD41-5B7DFC0C95F3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferRecordingAttribute
    {
        void SetAttribute(uint ulReserved, [MarshalAs(UnmanagedType.LPWStr)] string pszAttributeName, STREAMBUFFER_ATTR_DATATYPE StreamBufferAttributeType, ref byte pbAttribute, ushort cbAttributeLength);
    }

    [ComImport, Guid("96406BD9-2B2B-11D3-B36B-00C04F6108FF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMMetadataEditor
    {
        void Open([MarshalAs(UnmanagedType.LPWStr)] string pwszFilename);
        void Close();
        void Flush();
    }

    [ComImport, Guid("15CC68E3-27CC-4ECD-B222-3F5D02D80BD5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMHeaderInfo3
    {
        void GetAttributeCountEx(ushort wStreamNum, out ushort pcAttributes);
        void GetAttributeByIndexEx(ushort wStreamNum, ushort wIndex, [MarshalAs(UnmanagedType.LPWStr)] string pwszName, ref ushort pwNameLen, out WMT_ATTR_DATATYPE pType, out ushort pwLangIndex, [MarshalAs(UnmanagedType.LPArray)] byte[] pValue, ref uint pdwDataLength);
    }
}
