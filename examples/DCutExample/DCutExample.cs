using System;
using System.Globalization;

namespace DCutExample
{
	/// <summary>
	/// Does the Media Center page's part with DCutControl: lists the recordings of one kind with
	/// their properties, and queues one of them with the segments to keep.
	/// Arguments: wmv|dvr-ms, then, to queue one, the name of the file, true|false to compress
	/// it, and the start and end in seconds of each segment.
	/// </summary>
	internal class DCutExample
	{
		static int Main( string[] args )
		{
			DCut.Control.DCutControl control = new DCut.Control.DCutControl();
			try
			{
				control.LoadFileList( args[0] == "wmv" );

				string chosenFile = null;
				for( int i = 0; i < control.GetFileCount(); i++ )
				{
					string file = control.GetFile( i );
					Console.WriteLine( file );
					try
					{
						foreach( string name in control.GetFilePropertyNames( file ) )
							Console.WriteLine( "    {0}: {1}", name, control.GetFileProperty( file, name ) );
					}
					catch( Exception )
					{
						Console.WriteLine( "    {0}", control.GetLastError() );
					}

					if( args.Length > 1 && file.EndsWith( "\\" + args[1] ) )
						chosenFile = file;
				}

				if( args.Length < 2 )
					return 0;

				control.ClearSegments();
				try
				{
					for( int i = 3; i + 1 < args.Length; i += 2 )
						control.AddSegment( Single.Parse( args[i], CultureInfo.InvariantCulture ), Single.Parse( args[i + 1], CultureInfo.InvariantCulture ) );
				}
				catch( ArgumentException )
				{
					Console.WriteLine( "AddSegment failed: {0}", control.GetLastError() );
					return -1;
				}

				if( !control.QueueFile( chosenFile, Boolean.Parse( args[2] ) ) )
				{
					Console.WriteLine( "QueueFile failed: {0}", control.GetLastError() );
					return -1;
				}

				Console.WriteLine( "Queued {0}", chosenFile );
				return 0;
			}
			finally
			{
				control.Dispose();
			}
		}
	}
}
