/*
 * Holds the settings that IDCut.GetConfiguration returns and SetConfiguration takes. All members
 * are public fields, and the class is marked Serializable so a whole instance can cross remoting.
 */
using System;

namespace DCut.Api
{
	[Serializable]
	public class Configuration
	{
		public string InstallPath;
		public string RecordedTVPath;
		public string EditedFileDestinationPath;
		public string UneditedFileDestinationPath;
		public string DvrmsSourceFilePath;
		public string WmvSourceFilePath;		
		public bool ShouldDeleteSourceFile;
		public bool ShouldDeleteSegmentFile;
		public string[] DefaultProfiles;
		public bool CompatabilityMode;
		public uint TraceLevel;
		public bool LinkSourceAndDestinationFiles;
		public string TemporaryFilePath;
	}
}
