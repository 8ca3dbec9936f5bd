/*
 * Keeps one process-wide logger that prints timestamped lines to the console and appends them to
 * Log.txt. The constructor searches the current process's loaded modules for a path containing
 * "dcutapi", ignoring case, and places the log in that module's folder, falling back to c:\.
 * LogMessage filters by level and formats outside the lock, then writes under the lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DCut.Api
{
	public sealed class Log
	{
		private static Log instance = new Log();

		private LogLevel logLevel = LogLevel.Verbose;
		private object syncRoot = new Object();		
		private string logFilePath = String.Empty;

		private Log()
		{
			string installPath = string.Empty;
			ProcessModuleCollection modules = Process.GetCurrentProcess().Modules;
			foreach(ProcessModule module in modules)
			{
				if (module.FileName.ToLower().IndexOf("dcutapi") != -1)
				{
					installPath = Directory.GetParent(module.FileName).FullName;
					break;					
				}
			}
			if (installPath == String.Empty)
				installPath = "c:\\";

			logFilePath = installPath + "\\Log.txt";
		}

		public static Log Instance
		{
			get
			{
				return instance;
			}
		}

		public LogLevel LogLevel
		{
			get
			{
				return logLevel;
			}
			set
			{
				logLevel = value;
			}
		}

		public void LogMessage(LogLevel level, string message, params object[] args)
		{
			// Lower values are more severe. With logLevel at Warning (2), an Error (1) message
			// passes and an Info (3) message is dropped.
			if (level <= logLevel)
			{
				// The message is a composite format string, so literal braces in it must be
				// doubled or String.Format throws.
				string s = String.Format(message, args);
				string lineToWrite = String.Format("{0} {1}: {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), s);

				lock(syncRoot)
				{
					Console.WriteLine(lineToWrite);
						
					Stream logFileStream = null;
					const int MaxTries = 10;
					// Up to ten tries 100 ms apart, about one second in all, wait out another
					// writer holding the file. If every try fails, the line reaches only the
					// console.
					for(int i = 0; i < MaxTries; i++)
					{
						try
						{ 
							logFileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
							break;
						}
						catch
						{
							logFileStream = null;
							Thread.Sleep(100);
						}
					}

					if (logFileStream == null)
						return;

					using(TextWriter tw = new StreamWriter(logFileStream))
					{
						tw.WriteLine(lineToWrite);
						tw.WriteLine();
					}
				}
			}
		}
	}
}
