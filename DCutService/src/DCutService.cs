/*
 * Hosts one DCutServer over .NET remoting. It reads the address, opens an HTTP channel on its
 * port, publishes the server under the address's path, starts it, and then blocks forever. A
 * startup failure is logged and gives exit code -1.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace DCutService
{
	internal class DCutService
	{
		static int Main( string[] args )
		{
			try
			{
				DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "DCutService started..." );

				// Serve at the address the clients' ServiceProxy uses
				string uri = DCut.Api.ServiceProxy.DefaultRemotableInterfaceUri;
				// The app setting, when present, overrides the address the client proxy uses by
				// default.
				if( ConfigurationSettings.AppSettings[DCut.Core.ConfigurationManager.RemotableInterfaceUriKey] != null )
					uri = ConfigurationSettings.AppSettings[DCut.Core.ConfigurationManager.RemotableInterfaceUriKey];
				Uri address = new Uri( uri );

				IDictionary properties = new Hashtable();
				properties["port"] = address.Port;
				SoapServerFormatterSinkProvider formatter = new SoapServerFormatterSinkProvider();
				// Full lets clients pass object references and the service's own serializable
				// types in calls.
				formatter.TypeFilterLevel = TypeFilterLevel.Full;
				ChannelServices.RegisterChannel( new HttpChannel( properties, null, formatter ), false );

				DCutServer server = new DCutServer();
				// The object URI is the address path without its leading slash; for example, a
				// path of /DCut/Server publishes as DCut/Server.
				RemotingServices.Marshal( server, address.AbsolutePath.TrimStart( '/' ) );
				server.Start();
				DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Trace, "DCutService listening at {0}", uri );

				// Run until stopped
				Thread.Sleep( Timeout.Infinite );
			}
			catch( Exception e )
			{
				DCut.Api.Log.Instance.LogMessage( DCut.Api.LogLevel.Error, "DCutService exited with error {0}", e );
				return -1;
			}

			return 0;
		}
	}
}
