/*
 * Serves the IDCut calls over remoting and keeps its state on disk under the install folder: a job
 * folder, one XML file per rule, and one XML file with all link groups. Jobs go to a JobQueue that
 * runs them on its own thread. On each timer tick, rules are read back from their files, turned
 * into compress jobs for new recordings, and saved with a later LastRunTime. Link groups are read,
 * changed and written whole under linkSyncRoot. Jobs and rules only run once Start is called.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

using DCut.Api;
using DCut.Core;

namespace DCutService
{
	/// <summary>
	/// The IDCut service object: settings, files and their properties, the job queue, the
	/// automation rules and the links between files. Rules and links are kept in the install
	/// folder.
	/// </summary>
	public class DCutServer : MarshalByRefObject, IDCut
	{
		private const string JobFolderName = "Jobs";
		private const string RuleFolderName = "Rules";
		private const string LinkFileName = "Links.xml";
		private const int RulePeriod = 5000;

		private static XmlSerializer ruleSerializer = new XmlSerializer( typeof( Rule ) );
		private static XmlSerializer linkSerializer = new XmlSerializer( typeof( string[][] ) );

		private JobQueue jobQueue;
		/// <summary>
		/// Kept in a field so the timer stays referenced while the service runs. An unreferenced
		/// System.Threading.Timer can be collected and stop firing.
		/// </summary>
		private Timer ruleTimer = null;
		private string ruleFolder;
		private string linkFile;
		private object ruleSyncRoot = new object();
		private object linkSyncRoot = new object();

		public DCutServer()
		{
			jobQueue = new JobQueue( ConfigurationManager.InstallPath + "\\" + JobFolderName );
			ruleFolder = ConfigurationManager.InstallPath + "\\" + RuleFolderName;
			linkFile = ConfigurationManager.InstallPath + "\\" + LinkFileName;
			Directory.CreateDirectory( ruleFolder );
		}

		/// <summary>
		/// Starts the job queue, and applies the rules every few seconds.
		/// </summary>
		public void Start()
		{
			jobQueue.Start();
			// The first tick comes RulePeriod ms after Start and then every RulePeriod ms, each on
			// a thread-pool thread. Ticks can overlap when a run takes longer, and the lock in
			// ApplyRules makes them run one after another.
			ruleTimer = new Timer( new TimerCallback( ApplyRules ), null, RulePeriod, RulePeriod );
		}

		/// <summary>
		/// The service object lives as long as the service.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// A null lease never expires, so remoting does not disconnect this marshaled object
			// when it sits idle.
			return null;
		}

		public Configuration GetConfiguration()
		{
			return ConfigurationManager.Instance.GetConfiguration();
		}

		public void SetConfiguration( Configuration config )
		{
			ConfigurationManager.Instance.SetConfiguration( config );
		}

		public Guid AddJob( string sourceFilePath, string destinationFilePath, bool compressFile, bool cutFile, Segment[] segments, string[] profiles, bool deleteSourceFile, bool linkSourceAndDestinationFiles )
		{
			Job job = new Job();
			job.SourceFilePath = sourceFilePath;
			job.DestinationFilePath = destinationFilePath;
			job.CompressFile = compressFile;
			job.CutFile = cutFile;
			job.Segments = segments;
			job.Profiles = profiles;
			job.DeleteSourceFile = deleteSourceFile;
			job.LinkSourceAndDestinationFiles = linkSourceAndDestinationFiles;

			return jobQueue.Add( job );
		}

		public string[] GetAvailableFiles( bool wmvFiles )
		{
			Configuration config = GetConfiguration();
			string folder = wmvFiles ? config.WmvSourceFilePath : config.DvrmsSourceFilePath;

			string[] files = Directory.GetFiles( folder, wmvFiles ? "*.wmv" : "*.dvr-ms" );
			for( int i = 0; i < files.Length; i++ )
				files[i] = folder + "\\" + Path.GetFileName( files[i] );

			return files;
		}

		public NameValueCollection GetFileProperties( string filePath )
		{
			return new FilePropertyProvider().GetFileProperties( filePath );
		}

		#region Rules
		public Rule[] GetRules()
		{
			ArrayList rules = new ArrayList();
			lock( ruleSyncRoot )
			{
				foreach( string file in Directory.GetFiles( ruleFolder, "*.xml" ) )
				{
					using( StreamReader reader = new StreamReader( file ) )
					{
						Rule rule = (Rule) ruleSerializer.Deserialize( reader );
						// FilePath is set from the file actually read, so RemoveRule deletes the
						// real file even when its name does not match the ID.
						rule.FilePath = file;
						rules.Add( rule );
					}
				}
			}

			return (Rule[]) rules.ToArray( typeof( Rule ) );
		}

		public void AddRule( Rule rule )
		{
			// An ID that is already set is kept, so adding a rule with an existing ID overwrites
			// that rule's file.
			if( rule.ID == Guid.Empty )
				rule.ID = Guid.NewGuid();

			SaveRule( rule );
		}

		public void RemoveRule( Guid ruleID )
		{
			lock( ruleSyncRoot )
			{
				foreach( Rule rule in GetRules() )
					if( rule.ID == ruleID )
						File.Delete( rule.FilePath );
			}
		}

		private void SaveRule( Rule rule )
		{
			lock( ruleSyncRoot )
			{
				rule.FilePath = ruleFolder + "\\" + rule.ID + ".xml";
				using( StreamWriter writer = new StreamWriter( rule.FilePath ) )
					ruleSerializer.Serialize( writer, rule );
			}
		}

		/// <summary>
		/// Queues a compress job for each recording that a rule's filter matches and that was
		/// written after the rule last ran, then moves the rule's LastRunTime on.
		/// </summary>
		private void ApplyRules( object state )
		{
			lock( ruleSyncRoot )
			{
				try
				{
					Configuration config = GetConfiguration();
					foreach( Rule rule in GetRules() )
					{
						// Taken before the scan, so a recording written while the folder is being
						// scanned is still newer than the saved LastRunTime on the next tick.
						DateTime runTime = DateTime.Now;
						foreach( string file in Directory.GetFiles( config.RecordedTVPath, "*.dvr-ms" ) )
						{
							string fileName = Path.GetFileName( file );
							// The filter is a case-sensitive substring of the name, not a
							// wildcard. A file is queued only if it was written strictly after the
							// rule last ran. For example, with LastRunTime 10:00:00, a file
							// written at 10:00:03 is queued and one written at 09:59:59 is
							// skipped.
							if( fileName.IndexOf( rule.FileNameFilter ) == -1 || File.GetLastWriteTime( file ) <= rule.LastRunTime )
								continue;

							Log.Instance.LogMessage( LogLevel.Info, "Rule {0} queues {1}", rule.ID, fileName );
							// This is a compress-only job with no segments. For example,
							// Show.dvr-ms becomes Show.wmv in the rule's DestinationPath.
							AddJob( config.RecordedTVPath + "\\" + fileName, rule.DestinationPath + "\\" + Path.GetFileNameWithoutExtension( fileName ) + ".wmv", true, false, new Segment[0], rule.Profiles, rule.DeleteSourceFile, rule.LinkSourceAndDestinationFiles );
						}

						rule.LastRunTime = runTime;
						SaveRule( rule );
					}
				}
				catch( Exception e )
				{
					// An exception ends the tick, so rules after the failing one wait for the next
					// tick. Rules already saved keep their new LastRunTime.
					Log.Instance.LogMessage( LogLevel.Warning, "Error encountered applying rules: {0}", e );
				}
			}
		}
		#endregion

		#region Links
		public void LinkFiles( string[] filesToLink )
		{
			lock( linkSyncRoot )
			{
				// The new files are first taken out of every kept group, so each of them ends up
				// only in the new group. For example, kept {a,b,c} plus linking {c,d} gives {a,b}
				// and {c,d}.
				ArrayList groups = GroupsWithout( filesToLink );
				groups.Add( filesToLink );
				WriteLinks( groups );
			}
		}

		public void UnlinkFile( string filename )
		{
			lock( linkSyncRoot )
			{
				// For example, {a,b,c} becomes {b,c}, while {a,b} is dropped because only b would
				// be left.
				ArrayList groups = GroupsWithout( new string[] { filename } );
				WriteLinks( groups );
			}
		}

		public string[] GetLinkedFiles( string filename )
		{
			lock( linkSyncRoot )
			{
				// The group returned includes filename itself, and only the first group holding it
				// is returned.
				foreach( string[] group in GroupsWithout( new string[0] ) )
					if( Array.IndexOf( group, filename ) != -1 )
						return group;
			}

			return new string[0];
		}

		private void WriteLinks( ArrayList groups )
		{
			using( StreamWriter writer = new StreamWriter( linkFile ) )
				linkSerializer.Serialize( writer, groups.ToArray( typeof( string[] ) ) );
		}

		/// <summary>
		/// The kept groups of linked files without the given files; a group left with one file is
		/// dropped.
		/// </summary>
		private ArrayList GroupsWithout( string[] files )
		{
			ArrayList groups = new ArrayList();
			if( !File.Exists( linkFile ) )
				return groups;

			using( StreamReader reader = new StreamReader( linkFile ) )
			{
				foreach( string[] group in (string[][]) linkSerializer.Deserialize( reader ) )
				{
					ArrayList rest = new ArrayList( group );
					foreach( string file in files )
						rest.Remove( file );
					// Groups with fewer than two files are dropped here, including a one-file
					// group that LinkFiles wrote as given.
					if( rest.Count > 1 )
						groups.Add( rest.ToArray( typeof( string ) ) );
				}
			}

			return groups;
		}
		#endregion
	}
}
