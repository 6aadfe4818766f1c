using System;
using System.ServiceProcess;
using System.Threading;

[assembly: System.Reflection.AssemblyVersion("5.0.0.0")]
[assembly: log4net.Config.XmlConfigurator]

namespace ClassicService
{
	/// <summary>
	/// The Windows service: its start runs Server.Startup, its stop ends the listeners and their
	/// clients and removes the temporary folders.
	/// </summary>
	public class ClassicService : ServiceBase
	{
		public const string MyDisplayName = "ClassicService";
		private Server _server;

		public ClassicService()
		{
			ServiceName = MyDisplayName;
		}

		public static void Main(string[] args)
		{
			ServiceBase.Run(new ClassicService());
		}

		protected override void OnStart(string[] args)
		{
			_server = new Server();
			if(!_server.Startup(args))
			{
				new Thread(new ThreadStart(_server.StopService)).Start();
			}
		}

		protected override void OnStop()
		{
			foreach(Listener listener in _server.Listeners)
			{
				listener.Stop();
			}
			_server.RemoveTempFolders();
		}
	}
}
