/*
 * Describes an automation rule and controls its binary or SOAP form. GetObjectData and the
 * protected constructor write and read the same nine named entries. A field added to the class
 * must be added to both, or it is lost or the read throws.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DCut.Api
{
	[Serializable]
	public class Rule : ISerializable
	{
		/// <summary>
		/// Only XmlSerializer skips this field. The ISerializable path below still carries it.
		/// </summary>
		[XmlIgnoreAttribute]
		public string FilePath;
		
		public string FileNameFilter = String.Empty;
		public string[] Profiles = new string[0];
		public bool DeleteSourceFile = false;
		public bool LinkSourceAndDestinationFiles = false;
		/// <summary>
		/// Each new rule starts with its construction time as the last run.
		/// </summary>
		public DateTime LastRunTime = DateTime.Now;
		public string Description = String.Empty;
		public Guid ID = Guid.Empty;
		public string DestinationPath = String.Empty;

		public Rule()
		{
		}

		/// <summary>
		/// Rules cross remoting with LastRunTime as a long: Mono's SoapFormatter can not read a
		/// DateTime field of an object back.
		/// </summary>
		protected Rule(SerializationInfo info, StreamingContext context)
		{
			FilePath = info.GetString("FilePath");
			FileNameFilter = info.GetString("FileNameFilter");
			Profiles = (string[]) info.GetValue("Profiles", typeof(string[]));
			DeleteSourceFile = info.GetBoolean("DeleteSourceFile");
			LinkSourceAndDestinationFiles = info.GetBoolean("LinkSourceAndDestinationFiles");
			// ToBinary and FromBinary round-trip the DateTime as a long and keep its Kind, so a
			// local time comes back as local.
			LastRunTime = DateTime.FromBinary(info.GetInt64("LastRunTime"));
			Description = info.GetString("Description");
			ID = (Guid) info.GetValue("ID", typeof(Guid));
			DestinationPath = info.GetString("DestinationPath");
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("FilePath", FilePath);
			info.AddValue("FileNameFilter", FileNameFilter);
			info.AddValue("Profiles", Profiles);
			info.AddValue("DeleteSourceFile", DeleteSourceFile);
			info.AddValue("LinkSourceAndDestinationFiles", LinkSourceAndDestinationFiles);
			info.AddValue("LastRunTime", LastRunTime.ToBinary());
			info.AddValue("Description", Description);
			info.AddValue("ID", ID);
			info.AddValue("DestinationPath", DestinationPath);
		}
	}
}
