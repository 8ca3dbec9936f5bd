/*
 * Reads and writes DCut settings kept under HKEY_LOCAL_MACHINE and adds the Media Center
 * recorded-TV folder. A single shared instance is created in the static constructor. That
 * constructor also sets InstallPath from the folder of the first loaded module whose path contains
 * "dcutcore". GetConfiguration builds a Configuration from both registry keys. SetConfiguration
 * writes the DCut values back. Profile paths inside the install folder are stored as bare file
 * names and expanded again against InstallPath when read, so the two methods must stay symmetric.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using DCut.Api;

namespace DCut.Core
{
    #region ConfigurationManager
    public sealed class ConfigurationManager
    {
        #region Fields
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
        /// Created once by the static constructor; the private constructor keeps other code from
        /// making more.
        /// </summary>
        private static ConfigurationManager instance;
        /// <summary>
        /// Stays empty when no loaded module matches, and relative profile names then become
        /// "\name".
        /// </summary>
        public static string InstallPath;
        #endregion

        static ConfigurationManager()
        {
            instance = new ConfigurationManager();
            ProcessModuleCollection pmc = Process.GetCurrentProcess().Modules;

            InstallPath = string.Empty;
            foreach (ProcessModule pm in pmc)
            {
                // Matches anywhere in the lower-cased full path, directory included, and stops at
                // the first hit.
                if (pm.FileName.ToLower().IndexOf("dcutcore") != -1)
                {
                    // The parent of the module file is its folder, for example
                    // "C:\DCut\DCutCore.dll" gives "C:\DCut".
                    InstallPath = Directory.GetParent(pm.FileName).FullName;
                    break;
                }
            }
        }

        private ConfigurationManager()
        {
        }

        #region Properties
        public static ConfigurationManager Instance
        {
            get { return instance; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns a <see cref="DCut.Api.Configuration"/> object populated with the Configuration settings stored in the registry.
        /// </summary>
        /// <returns>A Configuration object that contains DCut configuration information.</returns>
        public Configuration GetConfiguration()
        {
            Configuration config = new Configuration();
            config.InstallPath = InstallPath;
            string mediaCenterTvPath;

            using (RegistryKey mediaCenterKey = Registry.LocalMachine.OpenSubKey(ConfigurationManager.MediaCenterRecordingReg))
            {
                if (mediaCenterKey == null) throw new InvalidOperationException("Could not open or find Media Center Recording Registry Key");
                // The "as" cast yields null both when the value is absent and when it is not a
                // string, and both cases throw below.
                mediaCenterTvPath = mediaCenterKey.GetValue(ConfigurationManager.MediaCenterRecordedTvPathKey) as string;

                if (mediaCenterTvPath == null)
                {
                    throw new InvalidOperationException("Could not get the path to recorded content on Media Center");
                }

                config.RecordedTVPath = mediaCenterTvPath;
            }

            string[] profiles;
            // A missing DCut key throws, as the Media Center key does; an absent numeric value
            // reads as 0, and the int casts below throw only if a value was not stored as a DWORD.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigurationManager.DCutRegistryLocation))
            {
                if (key == null) throw new InvalidOperationException("Could not open or find DCut Registry Key");
                // An absent string value reads as null; a value of another registry type makes the
                // cast throw.
                config.EditedFileDestinationPath = (string)key.GetValue(ConfigurationManager.CutFileDestinationPathKey);
                config.UneditedFileDestinationPath = (string)key.GetValue(ConfigurationManager.UncutFileDestinationPathKey);
                config.DvrmsSourceFilePath = (string)key.GetValue(ConfigurationManager.DvrmsSourcePathKey);
                config.WmvSourceFilePath = (string)key.GetValue(ConfigurationManager.WmvSourcePathKey);
                config.ShouldDeleteSourceFile = (int)key.GetValue(ConfigurationManager.DeleteSourceFileKey, 0) == 1;
                config.ShouldDeleteSegmentFile = (int)key.GetValue(ConfigurationManager.DeleteSegmentFileKey, 0) == 1;
                config.CompatabilityMode = (int)key.GetValue(ConfigurationManager.CompatabilityModeKey, 0) == 1;
                // The DWORD comes back as int and is reinterpreted as uint, so a stored -1 reads
                // as 4294967295 in an unchecked context.
                config.TraceLevel = (uint)(int)key.GetValue(ConfigurationManager.TraceLevelKey, 0);                
                config.LinkSourceAndDestinationFiles = (int)key.GetValue(ConfigurationManager.LinkSourceAndDestinationFilesKey, 0) == 1;                
                config.TemporaryFilePath = (string)key.GetValue(ConfigurationManager.TemporaryFilePathKey);
                // A multi-string value arrives as string[]; an absent one is null and is replaced
                // just after.
                profiles = (string[])key.GetValue(ConfigurationManager.DefaultProfilesKey);
            }

            // DefaultProfiles is therefore never null, though it can be empty.
            if (profiles == null) profiles = new string[0];
            for (int i = 0; i < profiles.Length; i++)
            {
                // Relative entries are joined to InstallPath, so "high.prx" with "C:\DCut" becomes
                // "C:\DCut\high.prx"; rooted entries are kept.
                if (!Path.IsPathRooted(profiles[i])) profiles[i] = InstallPath + @"\" + profiles[i];
            }
            config.DefaultProfiles = profiles;

            return config;
        }
        
        /// <summary>
        /// Takes a <see cref="DCut.Api.Configuration"/> object and sets the DCut configuration information in the registry.
        /// </summary>
        /// <param name="config">A Configuration object that contains DCut configuration information.</param>
        public void SetConfiguration(Configuration config)
        {
            // DefaultProfiles must not be null here, or the length read throws.
            string[] profiles = new string[config.DefaultProfiles.Length];
            for (int i = 0; i < profiles.Length; i++)
            {
                // Reverses the expansion in GetConfiguration. Only files directly in InstallPath,
                // matched by exact string equality, are shortened. A subfolder, different casing
                // or trailing separator keeps the full path.
                if (Path.GetDirectoryName(config.DefaultProfiles[i]) == ConfigurationManager.InstallPath) profiles[i] = Path.GetFileName(config.DefaultProfiles[i]);
                else profiles[i] = config.DefaultProfiles[i];
            }

            // Opened writable, which needs write access to HKLM; a missing key is created.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigurationManager.DCutRegistryLocation))
            {
                // RegistryKey.SetValue rejects a null value, so each string property must be set
                // before saving.
                key.SetValue(ConfigurationManager.CutFileDestinationPathKey, config.EditedFileDestinationPath);
                key.SetValue(ConfigurationManager.UncutFileDestinationPathKey, config.UneditedFileDestinationPath);
                key.SetValue(ConfigurationManager.DvrmsSourcePathKey, config.DvrmsSourceFilePath);
                key.SetValue(ConfigurationManager.WmvSourcePathKey, config.WmvSourceFilePath);
                // Booleans are stored as DWORD 1 or 0, matching the "== 1" test used when reading.
                key.SetValue(ConfigurationManager.DeleteSourceFileKey, config.ShouldDeleteSourceFile ? 1 : 0);
                key.SetValue(ConfigurationManager.DeleteSegmentFileKey, config.ShouldDeleteSegmentFile ? 1 : 0);
                key.SetValue(ConfigurationManager.CompatabilityModeKey, config.CompatabilityMode ? 1 : 0);
                // The cast to int makes SetValue write a DWORD; values above int.MaxValue are
                // stored negative and restored by the uint cast on read.
                key.SetValue(ConfigurationManager.TraceLevelKey, (int)config.TraceLevel);
                key.SetValue(ConfigurationManager.DefaultProfilesKey, profiles);
                key.SetValue(ConfigurationManager.LinkSourceAndDestinationFilesKey, config.LinkSourceAndDestinationFiles ? 1 : 0);
                key.SetValue(ConfigurationManager.TemporaryFilePathKey, config.TemporaryFilePath);
            }
        }
        #endregion
    }
    #endregion ConfigurationManager
}
