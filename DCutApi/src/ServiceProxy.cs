/*
 * Static helpers for reaching the DCut service. One checks for a local DCutService process, and
 * the other builds a remoting proxy for IDCut.
 */
using System;
using System.Diagnostics;
using System.Configuration;

namespace DCut.Api
{
	public class ServiceProxy
	{
		private const string RemotableInterfaceUri = "RemotableInterfaceUri";
		public const string DefaultRemotableInterfaceUri = "http://localhost:6741/DCut.rem";

		private ServiceProxy()
		{
		}

		public static bool IsLocalDcutServiceRunning()
		{
			// The name matches without the .exe extension, and any process with that name counts.
			Process[] procs = Process.GetProcessesByName("DCutService");
			if (procs.Length == 0)
				return false;

			return true;
		}

		public static IDCut GetService()
		{
			string uri = DefaultRemotableInterfaceUri;
			// The appSettings key RemotableInterfaceUri overrides the default URI when present.
			if (ConfigurationSettings.AppSettings[RemotableInterfaceUri] != null)
				uri = ConfigurationSettings.AppSettings[RemotableInterfaceUri];
			// GetObject only builds a proxy, so an unreachable service shows up at the first call
			// on it.
			return (IDCut) Activator.GetObject(typeof(IDCut), uri);
		}
	}
}
