using DCut.Api;
using IObjectSafetyTLB;

namespace DCut.Control {
	internal interface IDCutControl {

		/**
		 * File list construction routine.
		 * This should be called before any attempts to get the number or the files themselves.
		 */
		void LoadFileList(bool loadWmvFiles);

		/**
		 * After LoadFileList is called, this method returns the number of files the control knows about. 
		 */
		int GetFileCount();

		/**
		 * index starts at 0.
		 * Thus the first file name is index = 0.
		 */
		string GetFile(int index);

		/**
		 * Gets a set of property names associated with a particular file.
		 */
		string[] GetFilePropertyNames(string fileName);

		string GetFileProperty(string fileName, string propertyName);

		void ClearSegments();

		/**
		 * This function expects a start and an end time in seconds, equivalent to WMP times.
		 */
		void AddSegment(float start, float end);

		/**
		 * Adds the path to a file to the Conversion queue.
		 * FilePath should be a fully qualified file path.
		 *
		 * The bool "compressFile" controls whether the file is to be re-encoded to a smaller file.
		 */
		bool QueueFile(string filePath, bool compressFile);

		/**
		 * Allow javascript running within IE to get last error text.
		 */
		string GetLastError ();

		/// <summary>
		/// This is declared here rather than inherited from IDisposable, so a using statement
		/// cannot take a value typed as this interface. Callers must call Dispose themselves.
		/// </summary>
		void Dispose();
	}
}
