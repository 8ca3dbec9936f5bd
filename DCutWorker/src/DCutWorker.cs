using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace DCutWorker
{
	internal class DCutWorker
	{
		private static DCut.Core.Job job = null;
		private static Exception workerThreadException = null;
		private static PerformanceCounter cpuCounter = new PerformanceCounter { CategoryName = "Processor", CounterName = "% Processor Time", InstanceName = "_Total" };

		[STAThread]
		static int Main( string[] args )
		{
			string jobPath;
			Process parentProcess = null;

			try
			{
				DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "DCutWorker started..." );
			
				// Check to see if we recieved a job, if so parse it, if not... tough luck
				if( args.Length == 0 )
					throw new ApplicationException( "Invalid Arguments Specified.  Must specify a job path as first parameter" );

				jobPath = args[0];
			DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Job path is {0}", jobPath );

				if( args.Length > 1 )
				{
					// The second argument is the parent's process ID. If that process no longer
					// exists, GetProcessById throws and the worker exits with -1.
					parentProcess = Process.GetProcessById( Int32.Parse( args[1] ) );
					DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Parent process specified, Process ID {0}", parentProcess.Id );
				}
				else
					DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "No parent process specified." );

				// Load the job out of the file
				job = DCut.Core.Job.ReadFromXML( jobPath );

				// Launch a new thread to perform the action, leaving the current thread to monitor the status of the worker thread
				ThreadStart workerThreadStart = new ThreadStart( DCutWorker.WorkerThreadMethod );
				Thread workerThread = new Thread( workerThreadStart );
				workerThread.Start();
				// The priority is set after Start, so the worker runs at Lowest only from that
				// point on.
				workerThread.Priority = ThreadPriority.Lowest;

				// Keep looping while the thing is running
				while( workerThread.IsAlive )
				{
					// The parent is polled once per second. If it has exited, the worker is
					// aborted and Main returns -1.
					if( parentProcess != null && parentProcess.HasExited )
					{
						workerThread.Abort();
						throw new ApplicationException( "Parent process has exited.  Self-terminating" );
					}

					Thread.Sleep( 1000 );
				}

				// Check to see if we had an error, and if so, throw an error.
				if( workerThreadException != null )
					throw new ApplicationException( "Error encountered in DCutWorker.  Exiting..." );
	
			}
			catch( Exception e )
			{
				DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Error, "DCutWorker exited with error {0}", e );
				return -1;
			}

			// If we get this far, everything is OK
			return 0;
		}

		public static void WorkerThreadMethod()
		{
			// Create a list of the files made as things progress along, each with the destination it goes to
			// Id it's zero length, no conversion/translation was performed
			// The files are a guid for a potential name they could have, plus the extension of the
			// source file, which can be a suggestion for resulting file type
			// The value is the path it was originally copied to, so we can use this as a key in the future
			// to archive files upon success and delete upon failure
			System.Collections.Specialized.NameValueCollection destinationPaths = new System.Collections.Specialized.NameValueCollection();

			// Add our current file path as the first one we know about
			destinationPaths[job.SourceFilePath] = job.DestinationFilePath;

			DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Begining work for file {0}, Job ID {1}", job.SourceFilePath, job.JobID );

			DCut.Api.Configuration configuration = DCut.Core.ConfigurationManager.Instance.GetConfiguration();

			try
			{
				try
				{
					// First, lets go clean up our temporary directory now
					CleanTempDirectory( configuration.TemporaryFilePath );

					// Perform the correct actions based on what the job tells us
					if( job.CutFile )
					{
						// Determine the right commercial cutter
						DCut.Core.IFileCutter cutter = null;

						DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Performing cutting of job {0}", job.JobID );
						// Figure out what our source file is from the queue, and jog on
						string sourcePath = destinationPaths.Keys[0];
						// The -100 start makes the first progress reading trigger a log line.
						int lastProgress = -100;

						// Figure out what type of cutter we need
						bool isDvrmsEdit;
						if ( IsDvrmsFile( sourcePath ) )
						{
							isDvrmsEdit = true;
							cutter = new DCut.Core.DvrmsFileCutter();
						}
						else
						{
							isDvrmsEdit = false;
							cutter = new DCut.Core.WmvFileCutter();
						}

						// Temporary outputs are named after the job ID, which CleanTempDirectory
						// relies on: it deletes any file whose first 36 name characters parse as a
						// Guid.
						string cutPath = configuration.TemporaryFilePath + "\\" + job.JobID + "." + cutter.GetOutputFileType();
						if ( File.Exists( cutPath ) )
							File.Delete( cutPath );

						// Check to make sure we have segments first before we proceed
						if ( job.Segments.Length == 0 )
							throw new InvalidOperationException( "Cannot cut file becuase 0 segments were specified." );

						// Set the cutter properties
						cutter.SetSourceFile( sourcePath );
						cutter.SetDestFile( cutPath );
						cutter.SetSegments( job.Segments );

						int lastCutProgress = 0;
						int stalledPeriod = 0;

						cutter.Start();
						while( cutter.IsRunning )
						{
							Thread.Sleep( 1000 );

							// Figure out how often we need to log progress
							if ( cutter.PercentComplete > lastProgress + 10 )
							{
								// Progress is rounded down to a multiple of ten, so at most one
								// log line is written per ten percent. For example, 37 is logged
								// as 30, and the next log needs more than 40. The starting value
								// of -100 makes the first reading above -90 log at once.
								lastProgress = ( cutter.PercentComplete / 10 ) * 10;
								DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Cutting {0} percent complete", lastProgress );
							}

							// Check to see if our hang counter thing is correct.
							if ( cutter.PercentComplete == lastCutProgress )
							{
								// A busy machine can explain slow progress, so a stall tick is
								// counted only while total CPU is below 80%. When the counter is
								// unavailable GetCpuUsage returns 100, so no stall is ever
								// counted.
								if ( GetCpuUsage() < 80f )
									stalledPeriod++;
							}
							else
							{
								// Any change in percent resets the stall count, so only an
								// unbroken run of stalled ticks can trigger the hang error.
								lastCutProgress = cutter.PercentComplete;
								stalledPeriod = 0;
							}

							// Check to see if we've stalled out.  Five minutes of no action or either type will
							// trigger it
							// The DVR-MS .NET edit dll will always complain that it's performed the whole job to save
							// time.  Therefore we cancell the whole thing here and report a problem to this point.
							// However, the WMP cutter will complain for almost a full minute before actually finishing
							// the job.  In this case we have to just wait the whole thing out.  Timeout needs to be 
							// set to about 60 minutes to allow for long cuts.  Bugs will get reported accordingly and
							// we'll have to get a list of items that this effects.
							if ( isDvrmsEdit && stalledPeriod >= 300 )
								throw new InvalidOperationException( "Editing of video file has hung.  Please report this to the author." );
						}

						cutter.Stop();

						// Kick out old file
						if ( sourcePath != job.SourceFilePath )
							File.Delete( sourcePath );
	
						// Push the new file into our tracking dictionary
						destinationPaths[cutPath] = destinationPaths[sourcePath];
						// The tracking collection keeps a single key per file in the chain. Key 0
						// is always the current working file and its value is the final
						// destination path.
						destinationPaths.Remove( sourcePath );
									
						
					}

					// Check to see if we need to compress the file
					if( job.CompressFile )
					{
						// Figure out what our source file is from the queue, and jog on
						string sourcePath = destinationPaths.Keys[0];

						// Iterate over all our profiles, making a new file for each one
						foreach( string profile in job.Profiles )
						{
							int lastProgress = -100;

							// Create a new compressor
							DCut.Core.DvrmsCompressor compressor = new DCut.Core.DvrmsCompressor();
	
							// If we have multiple profiles, we have to keep the files seperate
							string tempFileModifier = string.Empty;
							// With one profile the output keeps the destination name. With
							// several, each output gets "_<profile name>" added so that files do
							// not overwrite each other, both in the temp directory and at the
							// destination.
							if( job.Profiles.Length > 1 )
								tempFileModifier = "_" + Path.GetFileNameWithoutExtension( profile );

							DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Performing compression of job {0} with profile {1}", job.JobID, profile );
							// Determine the target path we will move the file through the application process with
							string compressedPath = configuration.TemporaryFilePath + "\\" + job.JobID.ToString() + tempFileModifier + "." + compressor.GetOutputFileType();
							if( File.Exists( compressedPath ) )
								File.Delete( compressedPath );

							// Set the compressor properties
							try
							{
								compressor.SetSourceFile( sourcePath );
								compressor.SetDestFile( compressedPath );
								compressor.SetProfileFile( profile );
							}
							catch ( Exception e )
							{
								DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Warning, "Error encountered setting paths for dvrmsCompressor, Source is {0}, Dest is {1}, Profile is {2}, Error is {3}", sourcePath, compressedPath, profile, e );
								throw;
							}

							// Perform the compress, occasionally logging progress
							try
							{
								compressor.Start();
								while( compressor.IsRunning )
								{
									Thread.Sleep( 1000 );

									// Figure out how often we need to log progress
									if( compressor.PercentComplete > lastProgress + 10 )
									{
										lastProgress = ( compressor.PercentComplete / 10 ) * 10;
										DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Compressing {0} percent complete", lastProgress );
									}
								}

								compressor.Stop();
							}
							catch( System.Runtime.InteropServices.COMException e )
							{
								// A COMException with this HRESULT is turned into an
								// InvalidOperationException that names the content-expired cause;
								// any other COM error is rethrown unchanged.
								if( e.ErrorCode == -1072886847 )
									throw new InvalidOperationException( "Unable to transcode content due to \"Content Expired\" flag.  If you have a Hauppauge TV Tuner card, try upgrading your drivers", e );

								throw;
							}

							// Push changes up into our tracking dictionary
							destinationPaths[compressedPath] = Path.GetDirectoryName( destinationPaths[sourcePath] ) + "\\" + Path.GetFileNameWithoutExtension( destinationPaths[sourcePath] ) + tempFileModifier + Path.GetExtension( destinationPaths[sourcePath] );
						}

						// Kill old file
						if ( sourcePath != job.SourceFilePath )
							File.Delete( sourcePath );

						// Remove old file from tracking dictionary
						destinationPaths.Remove( sourcePath );
					}

					// If we've gotten this far then everything was OK
					// Copy the final output file over the destination
					DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Copying final output file for job {0}", job.JobID );
					// Only keys that differ from their value are moved. An untouched source, whose
					// key equals its destination, is left in place. An existing file at the
					// destination is deleted first, because File.Move fails when the target
					// exists.
					foreach( string temporaryPath in destinationPaths.Keys )
					{
						if( destinationPaths[temporaryPath] != temporaryPath )
						{
							// Delete output file
							if( File.Exists( destinationPaths[temporaryPath] ) )
								File.Delete( destinationPaths[temporaryPath] );

							// Copy results over saved value
							File.Move( temporaryPath, destinationPaths[temporaryPath] );
						}
					}


					// Check to see if we need to link the source and dest that are different... don't
					// link if there's only one file coincidentally, though this should never happen
					if( job.LinkSourceAndDestinationFiles )
					{
						DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Linking source and destination files for job {0}", job.JobID );
						System.Collections.ArrayList files = new System.Collections.ArrayList();

						// Add the source file, but not if we're deleting it
						if( ! job.DeleteSourceFile )
							files.Add( job.SourceFilePath );

						// Now add all the rest of the files in the list
						foreach( string temporaryPath in destinationPaths.Keys )
							files.Add( destinationPaths[temporaryPath] );

						// Linking needs at least two files. When the source is being deleted and
						// only one output exists, no link is made.
						if( files.Count > 1 )
						{
							// Get the server object and perform the command
							DCut.Api.IDCut server = DCut.Api.ServiceProxy.GetService();
							server.LinkFiles( (string[])files.ToArray( typeof( string )) );
						}
						else
							DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Information, "Skipping link for job {0}.  Only one file available to link", job.JobID );
					}

					// Clean up, deleting source file
					DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Performing cleanup of job {0}", job.JobID );
					if( job.DeleteSourceFile )
					{
						try
						{
							// Only delete this file if it doesn't equal our the output, which can happen if there's just compression performed
							if( job.SourceFilePath == job.DestinationFilePath )
								DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Warning, "Ignoring request to delete {0}.  Source and Destination equal for job {1}", job.SourceFilePath, job.JobID );
							else
								File.Delete( job.SourceFilePath );
						}
						catch( Exception e )
						{
							// A failed source delete is only logged; the job still counts as a
							// success.
							DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Warning, "Unable to delete source file: {0}", e );
						}
					}
				}
				catch( Exception e )
				{
					// Hand the error on for processing, but log it here first.  This is the only place we will have the real exception, otelse only
					// the Worker process itself will see it, which ain't really the right place for it
					DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Error, "Error encountered in DCutWorker processing job {0}: {1}", job.JobID, e );
					// This lets the monitoring thread in Main see the failure, since an exception
					// on this thread does not reach Main's catch, and a rethrow would end the process.
					workerThreadException = e;
					return;
				}
			}
			finally
			{
				// Cleanup after ourselves
				try
				{
					// This runs on both success and failure so temp files never outlive the job.
					// Errors here are logged and swallowed so they do not hide the real exception.
					CleanTempDirectory( configuration.TemporaryFilePath );
				}
				catch ( Exception e )
				{
					DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Warning, "Error encountered in DCutWorker cleaning temporary directory: {0}", e );
				}
			}
		

			DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "Finished job {0}.", job.JobID );
		}

		public static bool IsDvrmsFile( string filePath )
		{
			// Check the extenson
			if ( Path.GetExtension( filePath ) == ".dvr-ms")
				return true;

			return false;
		}

		public static float GetCpuUsage()
		{
			// After the first failure the counter is discarded, and 100 is returned permanently,
			// which turns off hang detection.
			if( cpuCounter == null )
				return 100;
	
			try
			{
				return cpuCounter.NextValue();
			}
			catch( InvalidOperationException e )
			{
				DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Warning, "Unable to access CPU Performance counter.  Disabling hang detection.  {0}", e );
				cpuCounter = null;
				return 100;
			}
		}

		public static void CleanTempDirectory( string temporaryFilePath )
		{
			// Get a list of all the files
			string[] fileList = Directory.GetFiles( temporaryFilePath, "*.*" );

			// Go through filling information as appropriate
			foreach( string filePath in fileList )
			{
				// Extract the name of the file, and the extension
				string fileName = Path.GetFileNameWithoutExtension( filePath );

				// Check the fileame, should be either a guid, or a guid_(profile name)
				// Look for the underscore, remove that if it exists
				if( fileName.Length >= 36 )
				{
					// Chop the much
					string guidString = fileName.Substring( 0, 36 );

					// Convert that to a guid, if that happens then kill the thing
					try
					{
						// The Guid constructor throws FormatException for a non-Guid prefix; such
						// files are skipped rather than deleted.
						Guid fileGuid = new Guid( guidString );
						File.Delete( filePath );
					}
					catch( FormatException ) {}
				}
			}
		}
	}
}
