using System;
using System.Xml.Serialization;

namespace DCut.Api
{
	[Serializable]
	public class Rule
	{
		/// <summary>
		/// The path is not stored in the XML, so it must be set after the rule is loaded.
		/// </summary>
		[XmlIgnoreAttribute]
		public string FilePath;
		
		public string FileNameFilter = String.Empty;
		public string[] Profiles = new string[0];
		public bool DeleteSourceFile = false;
		public bool LinkSourceAndDestinationFiles = false;
		/// <summary>
		/// A freshly built rule counts as having run at its creation time.
		/// </summary>
		public DateTime LastRunTime = DateTime.Now;
		public string Description = String.Empty;
		public Guid ID = Guid.Empty;
		public string DestinationPath = String.Empty;
	}
}
