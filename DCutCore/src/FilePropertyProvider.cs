using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using dvr2wmv;
using DCut.Api;

namespace DCut.Core
{
    /// <summary>
    /// Provides various methods for accessing the properties
    /// and metadata of a file.
    /// </summary>
    public class FilePropertyProvider
    {
        /// <summary>
        /// Creates a new instance of the <see cref="FilePropertyProvider"/> class.
        /// </summary>
        public FilePropertyProvider()
        {
        }

        /// <summary>
        /// Gets the properties associated with the specified file.
        /// </summary>
        /// <param name="filePath">The path to the file to get properties for.</param>
        /// <returns>A <see cref="System.Collections.Specialized.NameValueCollection"/> containing the file properties.</returns>
        /// <exception cref="System.ArgumentNullException">The path specified is null.</exception>
        /// <exception cref="System.IO.FileNotFoundException">The file specified does not exist.</exception>
        /// <exception cref="System.ArgumentException">The file specified is not a valid file for extracting properties from.</exception>
        public NameValueCollection GetFileProperties(string filePath)
        {
            NameValueCollection properties = new NameValueCollection();
            ICDvr2WMV compressor = null;

            // A null or missing path throws before any COM object is created, so the finally below
            // never sees a null compressor.
            if (filePath == null) throw new ArgumentNullException("filePath");
            if (!File.Exists(filePath)) throw new FileNotFoundException("Properties were requested for a file which does not exist.", filePath);
           
            compressor = new CCDvr2WMVClass();
            try
            {
                compressor.Initialize();
                compressor.SourceFile = filePath;
                // Duration is converted from 100 ns units to milliseconds, for example 36000000000
                // becomes 3600000 (one hour).
                properties.Add("Duration", ((long)(compressor.Duration / 10000.0)).ToString());
                properties.Add("Genre", compressor.Genre);
                properties.Add("SubTitle", compressor.SubTitle);
                properties.Add("SubTitleDescription", compressor.SubTitleDescription);
                properties.Add("Title", compressor.Title);
            }
            catch (COMException)
            {
                // The file path is passed as the exception's paramName argument, not as part of
                // its message.
                throw new ArgumentException("Unable to load properties for specified file", filePath);
            }
            finally
            {
                // This shouldn't be necessary as compressor should be destroyed when it goes out of scope.
                // However, we call Dispose and ReleaseComObject here just to be safe.
                compressor.Dispose();
                Marshal.ReleaseComObject(compressor);
            }
            return properties;
        }
    }
}
