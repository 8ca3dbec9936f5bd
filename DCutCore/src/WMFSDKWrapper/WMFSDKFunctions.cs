namespace DCut.Core.WMFSDKWrapper
{
    using System.Runtime.InteropServices;
    using SBE;

    /// <summary>
    /// Provides helper methods for Windows Media SDK.
    /// </summary>
    public class WMFSDKFunctions
    {
        ///<summary>
        ///	Creates a WM metadata editor object.
        ///</summary>
        ///<returns>
        ///	Returns the result code of the call; the editor is returned as an <see cref="IWMMetadataEditor"/> object.
        ///</returns>
        /// <remarks>
        /// For remarks, see MSDN documentation for WMCreateEditor.
        /// </remarks>
        [DllImportAttribute("WMVCore.dll", EntryPoint = "WMCreateEditor", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern uint WMCreateEditor([MarshalAs(UnmanagedType.Interface)] out IWMMetadataEditor ppMetadataEditor);

    }
}
