/*
 * Provides a COM-visible control, called from browser script, that lists recordings from a
 * service, gathers cut segments and queues conversion jobs. LoadFileList fetches the file list and
 * starts a background thread that fills a property cache. The property getters read that cache and
 * fetch on a miss. AddSegment builds up segments that QueueFile sends with the configuration to
 * the service. Each public method except GetLastError logs failures and stores the message for
 * GetLastError. All but QueueFile then rethrow; QueueFile returns false.
 */
using DCut.Api;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

using IObjectSafetyTLB;



namespace DCut.Control {
	[GuidAttribute("7903F2BB-91A7-4469-A2CD-A3D9B5EBEBF6")]
	[ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]
    public class DCutControl : IDCutControl, IObjectSafety {
        /// <summary>
        /// Read once in the constructor; registry changes made later are not seen by this instance.
        /// </summary>
        private Configuration config;
        /// <summary>
        /// Empty until LoadFileList runs, so GetFileCount returns 0 before then and any GetFile
        /// call throws.
        /// </summary>
        private string[] fileList = new string[0];
        private ArrayList segments = new ArrayList();
		private string lastError = string.Empty;
        private object filePropertyCacheSyncObject = new object();
        /// <summary>
        /// Maps a file path to either its NameValueCollection of properties or the Exception raised
        /// while fetching them; it is shared with the background thread, so every access takes
        /// filePropertyCacheSyncObject.
        /// </summary>
        private Hashtable filePropertiesCache = new Hashtable();
        private Thread populatePropertiesCacheThread = null;

        public DCutControl() {
            try {
                // The returned service is discarded; calling it here means an unreachable service
                // makes the constructor throw, after logging.
                ServiceProxy.GetService();
                config = ConfigurationManager.Instance.GetConfiguration();
            } catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Error encountered while creating DCutControl Instance, Error: {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Runs on the finalizer thread and stops any cache-filling thread still running.
        /// </summary>
        ~DCutControl() {
            Dispose();
        }


		/**
		 * invoked from javascript on client machine.
		 */
		public void LoadFileList(bool loadWmvFiles) {
            lastError = string.Empty;
			try {
				PopulateFileList(loadWmvFiles);
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in LoadFileList: {0}", e);
                lastError = e.Message;
				throw;
			}
		}

		public int GetFileCount() {
			lastError = string.Empty;
			try {
				return fileList.Length;
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in GetWmvFileCount: {0}", e); 
                lastError = e.Message;
				throw;
			}
		}

		public String GetFile(int index) {
			lastError = string.Empty;
			try {
				// An index outside 0 to GetFileCount()-1 throws IndexOutOfRangeException, which is
				// logged, stored in lastError and rethrown.
				return fileList[index];
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in GetWmvFile: {0}", e); 
                lastError = e.Message;
				throw;
			}
		}

		public string[] GetFilePropertyNames(string fileName) {
			try {
				NameValueCollection v = GetFileProperties(fileName);
				return v.AllKeys;
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in GetFilePropertyNames: {0}", e);
                lastError = e.Message;
				throw;				
			}
		}

		public string GetFileProperty(string fileName, string propertyName) {
			try {
                NameValueCollection v = GetFileProperties(fileName);
				// The NameValueCollection indexer returns null when the file has no property of
				// that name.
				return v[propertyName];
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in GetFileProperty: {0}", e); 
                lastError = e.Message;
				throw;
			}
		}

		public void ClearSegments() {
			lastError = string.Empty;
			try {
				segments.Clear();
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in ClearSegments: {0}", e); 
                lastError = e.Message;
				throw;
			}
		}

		public void AddSegment(float start, float end)
		 {
			lastError = string.Empty;
			try {
				segments.Add(new Segment(start, end));
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in AddSegment: {0}", e);
                lastError = e.Message;
				throw;
			}
		}

		public bool QueueFile(string filePath, bool compressFile) {
			lastError = string.Empty;
			try {
				
               bool cutNeeded = false;
							
               // help me see what path i'm feeding
               DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Debug, "FilePath is {0}", filePath );

			    string destinationPath = null;
					DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Debug, "Setting up Job Properties." );

					// Cutting is decided only by whether segments were added; the caller does not
					// choose it.
					if (segments.Count > 0)
						cutNeeded = true;

					//It's pretty simple to record WMV files, but when you do so in media center there's nothing 
					//you can do to get it so that it's a compressed file format, so we won't even try to "double compress" them
					if (filePath.Substring(filePath.LastIndexOf(".")).ToLower() == ".wmv")
						compressFile = false;

					// E.g. any .wmv file with no segments always ends here, since its compress
					// flag was just cleared.
					if (!compressFile && !cutNeeded) {
						throw new System.ApplicationException ("Job contains no tasks.  Was not requested to compress file and no segments were specified.");

					}

					// E.g. C:\Rec\show.dvr-ms with segments and compression goes to the edited
					// folder as show.wmv.
					destinationPath = GetDestinationPath(filePath, cutNeeded , compressFile);

					DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Debug, "Checking for existing destination file." );

					//If there is an entry in the "File already exists" dialog box, we can't stop the thread, so just delete any existing file
					//to avoid overwrite issues... unless the destination is the source itself, which the job replaces
					if ( System.IO.File.Exists( destinationPath) && String.Compare( Path.GetFullPath( destinationPath ), Path.GetFullPath( filePath ), true ) != 0 )
						System.IO.File.Delete( destinationPath );

					DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Debug, "Getting Remotable Object." );

					DCut.Api.IDCut myDCut = DCut.Api.ServiceProxy.GetService();

					DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Debug, "Adding job." );

					// The segments are copied into a typed array, but the list is kept, so a
					// following QueueFile reuses them unless ClearSegments is called first.
					myDCut.AddJob(filePath, destinationPath , compressFile, cutNeeded, (DCut.Api.Segment[]) segments.ToArray(typeof(DCut.Api.Segment)), config.DefaultProfiles, config.ShouldDeleteSourceFile, config.LinkSourceAndDestinationFiles);

				return true;
			} catch (Exception e) {
                Log.Instance.LogMessage(LogLevel.Critical, "Exception in QueueFile: {0}", e);
                lastError = e.Message;
				return false;
			}
		}
        
        //Method required to make Control "safe" for Internet Use
        public void GetInterfaceSafetyOptions(Int32 riid, ref Int32 pdwSupportedOptions, ref Int32 intpdwEnabledOptions) {
        }
 
        public void SetInterfaceSafetyOptions(Int32 riid, Int32 dwOptionsSetMask, Int32 dwEnabledOptions)
        {
        }


		public string GetLastError() {
			return lastError;
		}


		public void Dispose() {
			// make sure the cache populating thread isn't running
			if (populatePropertiesCacheThread != null) {
				// Abort raises ThreadAbortException in the worker and does not wait for it.
				// Setting null makes a second call, e.g. from the finalizer after an explicit
				// Dispose, do nothing.
				populatePropertiesCacheThread.Abort();
				populatePropertiesCacheThread = null;
			}
		}
		
		#region private methods
		/**
		 * Acquires the list of available files from the service and
		 * starts populating the file property cache in the background.
		 */
		private void PopulateFileList(bool wmvFiles) {
            DCut.Api.IDCut myDCut = DCut.Api.ServiceProxy.GetService();

			// Assigned before the new thread starts, so that thread's snapshot sees this list.
			fileList = myDCut.GetAvailableFiles(wmvFiles);

			if (populatePropertiesCacheThread != null) {
				// The previous worker is aborted so two threads do not fill the cache at once; it
				// is not waited for.
				populatePropertiesCacheThread.Abort();
			}
            ThreadStart start = new ThreadStart(PopulateFilePropertyCache);
            populatePropertiesCacheThread = new Thread(start);
            populatePropertiesCacheThread.Start();
		}

		/**
		 * Gets the destination path by combining the configured destination directory
		 * with the source file name and the extension of the resulting file.
		 */
        private string GetDestinationPath(string sourcePath, bool cutFile, bool compressFile) {
			// E.g. C:\Rec\show.dvr-ms, not cut and not compressed, gives
			// UneditedFileDestinationPath + "\show.dvr-ms".
			string fileName = Path.GetFileNameWithoutExtension(sourcePath);

			if (cutFile)
				fileName = config.EditedFileDestinationPath + @"\" + fileName;
			else
				fileName = config.UneditedFileDestinationPath + @"\" + fileName;

			if (compressFile)
               fileName = fileName + ".wmv" ;
            else
				fileName = fileName + Path.GetExtension (sourcePath);

			return fileName;
        }
        #endregion private methods

        #region filePropertiesMethod
        /// <summary>
        /// On a miss the service is called while the lock is held, so the background thread waits
        /// meanwhile. The nested lock on the same object succeeds because Monitor locks are
        /// re-entrant. A failure is cached as its Exception, just as the background thread does.
        /// </summary>
        private NameValueCollection GetFileProperties(string filePath) {
            Object val = null;
            lock (filePropertyCacheSyncObject) {
                if (!(filePropertiesCache.Contains(filePath))) {
                    try {
                        IDCut myDCutInterface = ServiceProxy.GetService();
                        NameValueCollection props = myDCutInterface.GetFileProperties(filePath);
                        filePropertiesCache[filePath] = props;
                    } catch (Exception e) {
                        Log.Instance.LogMessage(LogLevel.Error, "Encountered exception while loading file properties: {0}", e);
                        lock (filePropertyCacheSyncObject) {
                            filePropertiesCache[filePath] = e;
                        }
                    }
                }
                val = filePropertiesCache[filePath];
            }
            // A cached Exception is thrown again on every request for that file until the next
            // LoadFileList clears the cache.
            if (val.GetType() == typeof(NameValueCollection)) {
                return (NameValueCollection)val;
            } else {
                throw (Exception)val;
            }
        }

		private void PopulateFilePropertyCache() {
			// Copies the reference so the loop keeps the list it started with even if LoadFileList
			// assigns a new one.
			string[] localFileList = fileList;

			lock (filePropertyCacheSyncObject) {
				// Clearing first drops entries for the previous list, including ones fetched on
				// demand.
				filePropertiesCache.Clear();
			}

			// Each service call is made outside the lock, so GetFileProperties callers wait only
			// for the short cache writes.
			foreach (string file in localFileList) {
				try {
                    IDCut myDCutInterface = ServiceProxy.GetService();
                    NameValueCollection props = myDCutInterface.GetFileProperties(file);
					lock (filePropertyCacheSyncObject) {
						filePropertiesCache[file] = props;
					}
				} catch (Exception e) {
					lock (filePropertyCacheSyncObject) {
						filePropertiesCache[file] = e;
					}
				}
			}
        }
        #endregion
    }
}
