/*
 * Reads the program's settings from the local machine registry into a Configuration object. A
 * static constructor creates the single instance and sets InstallPath once per process by scanning
 * the current process's loaded modules. GetConfiguration reads the Media Center recording key and
 * the program's own key on every call, so each call returns a new object that reflects the
 * registry at that moment. Relative profile entries are resolved against InstallPath.
 */
using System;
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;


namespace DCut.Api {
	public sealed class ConfigurationManager {
		public const string DCutRegistryLocation = @"Software\Dcut";
		public const string CutFileDestinationPathKey = "CutFileDestinationPath";
		public const string UncutFileDestinationPathKey = "UncutFileDestinationPath";
		public const string DeleteSourceFileKey = "DeleteSourceFile";
		public const string DeleteSegmentFileKey = "DeleteSegmentFile";
		public const string DvrmsSourcePathKey = "DvrmsSourcePath";
		public const string WmvSourcePathKey = "WmvSourcePath";
		public const string TraceLevelKey = "TraceLevel";
        public const string LinkSourceAndDestinationFilesKey = "LinkSourceAndDestinationFiles";
		public const string TemporaryFilePathKey = "TemporaryFilePath";
		public const string DefaultProfilesKey = "DefaultProfiles";
		public const string CompatabilityModeKey = "CompatabilityMode";
        public const string RemotableInterfaceUriKey = "RemotableInterfaceUri";

		public const string MediaCenterRecordingReg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\Recording";
		public const string MediaCenterRecordedTvPathKey = "RecordPath";
		/// <summary>
		/// The only instance, created in the static constructor; the private constructor stops
		/// other code from making more.
		/// </summary>
		private static ConfigurationManager instance;

        /// <summary>
        /// Public and static, so other code can overwrite it; GetConfiguration copies whatever
        /// value it holds at call time.
        /// </summary>
        public static string InstallPath;

        static ConfigurationManager() {
            instance = new ConfigurationManager();

            // The install path is the directory of the loaded control module
			ProcessModuleCollection col = Process.GetCurrentProcess().Modules;
			InstallPath = String.Empty;
            // The first module whose lowercased file name contains "dcutcontrol" wins because of
            // the break; e.g. C:\Prog\DCutControl.dll gives C:\Prog. With no match the path stays
            // empty.
            foreach (ProcessModule module in col) {
                if (module.FileName.ToLower().IndexOf("dcutcontrol") != -1) {
                    InstallPath = (Directory.GetParent(module.FileName).FullName);
                    break;
                }
            }
        }

		private ConfigurationManager() {
		}

		public static ConfigurationManager Instance {
			get {
				return instance;
			}
		}

		public Configuration GetConfiguration() {
			Configuration config = new Configuration();

	        config.InstallPath = InstallPath;

			// The Media Center key is read first, so a machine without it, or without its
			// RecordPath value, fails with InvalidOperationException before the program's own key
			// is opened.
			using (RegistryKey mceRegKey = Registry.LocalMachine.OpenSubKey(MediaCenterRecordingReg)) {
				if (mceRegKey == null)
					throw new InvalidOperationException("Could not open or find Media Center Recording Registry Key");

				//if mceRegKey is not null, we should be good to go on this one
				string recordPath = (string) mceRegKey.GetValue(MediaCenterRecordedTvPathKey);
				if (recordPath == null)
					throw new InvalidOperationException("Could not get the path to recorded content on Media Center");
				config.RecordedTVPath = recordPath;
			}

            using (RegistryKey dCutRegKey = Registry.LocalMachine.OpenSubKey(DCutRegistryLocation)) {
                if (dCutRegKey == null)
                    throw new InvalidOperationException("Could not open or find DCut Registry Key");

                config.EditedFileDestinationPath = (string) dCutRegKey.GetValue(CutFileDestinationPathKey);
                config.UneditedFileDestinationPath = (string) dCutRegKey.GetValue(UncutFileDestinationPathKey);
                config.DvrmsSourceFilePath = (string) dCutRegKey.GetValue(DvrmsSourcePathKey);
                config.WmvSourceFilePath = (string) dCutRegKey.GetValue(WmvSourcePathKey);
                // REG_DWORD values come back boxed as Int32, and a missing value yields the
                // default 0, so each flag is true only when the stored number is exactly 1; a
                // stored 2 reads as false.
                config.ShouldDeleteSourceFile = (1 == (int) dCutRegKey.GetValue(DeleteSourceFileKey, 0));
                config.ShouldDeleteSegmentFile = (1 == (int) dCutRegKey.GetValue(DeleteSegmentFileKey, 0));
                config.CompatabilityMode = (1 == (int) dCutRegKey.GetValue(CompatabilityModeKey, 0));
                // Unboxed as Int32 first because unboxing a boxed Int32 straight to uint would
                // throw InvalidCastException.
                config.TraceLevel = (uint) (Int32) dCutRegKey.GetValue(TraceLevelKey, 0);
                config.LinkSourceAndDestinationFiles = (1 == (Int32) dCutRegKey.GetValue(LinkSourceAndDestinationFilesKey, 0));
                config.TemporaryFilePath = (string) dCutRegKey.GetValue(TemporaryFilePathKey);

                // get profiles and make any path relative to the installpath directory
                string[] profiles = (string[]) dCutRegKey.GetValue(DefaultProfilesKey);
			    // A missing multi-string value yields null; the empty array keeps the loop below
			    // and later callers free of null checks.
			    if (profiles == null)
			        profiles = new string[] {};

			    // Entries are rewritten in place; e.g. with InstallPath C:\Prog, "x.prx" becomes
			    // C:\Prog\x.prx, while D:\p\x.prx is kept as is.
			    for (int i = 0; i < profiles.Length; ++i)
			        if (! Path.IsPathRooted(profiles[i]))
			            profiles[i] = InstallPath + "\\" + profiles[i];

                config.DefaultProfiles = profiles;
			}


			return config;
		}
	}
}
