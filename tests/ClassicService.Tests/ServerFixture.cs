/*
 * Builds one running server for all tests in the "server" collection. A new temporary root gets a
 * db folder with an ini file and a users list, plus a sossvr.prp giving a loopback address, two
 * free ports, the database path, a temp folder and the $/Web to deploy-folder mapping. The
 * constructor then moves the current folder to that root and calls Server.Startup, which the test
 * asserts succeeds. xUnit builds the fixture once through ServerCollection and disposes it after
 * the collection, and parallel test runs are turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ClassicService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassicService.Tests
{
	/// <summary>
	/// One server for the test run, started as the service starts it (Server.Startup) from a
	/// sossvr.prp without a serial number, serving a stand-in database in a temp folder.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public string Root;
		public string Database;
		public int Port;
		public int SecurePort;
		public Server Server;

		public ServerFixture()
		{
			Root = Path.Combine(Path.GetTempPath(), "classic-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Root, "db"));
			Database = Path.Combine(Root, "db", "srcsafe.ini");
			File.WriteAllText(Database, "Multiple_Checkouts = No\r\n");
			// One "user:password" entry per line. Admin has an empty password, matching Login's
			// defaults, and SessionTests logs in as Bob with "bob".
			File.WriteAllText(Path.Combine(Root, "db", "users.txt"), "Admin:\nGuest:guest\nBob:bob\n");
			Port = FreePort();
			SecurePort = FreePort();
			File.WriteAllText(Path.Combine(Root, "sossvr.prp"),
				"server.ip=127.0.0.1\nserver.logreversedns=false\n" +
				"server.unsecure.port=" + Port + "\nserver.secure.port=" + SecurePort + "\n" +
				"server.database=" + Database + "\nserver.tempfolder=" + Path.Combine(Root, "temp") + "\n" +
				"server.web_project.1=$/Web\nserver.deploy_dir.1=" + Path.Combine(Root, "deploy") + "\n");
			// Under Mono the service's folder is the current folder (Server.Startup with "1").
			Environment.CurrentDirectory = Root;
			Server = new Server();
			Assert.True(Server.Startup(new[] { "1" }), "Server.Startup failed");
		}

		/// <summary>
		/// Binding to port 0 lets the operating system choose a free loopback port. The listener is
		/// read for that port and then released, so the server can bind it afterwards.
		/// </summary>
		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Reads the challenge, logs in and requires reply 300; the caller owns the returned client
		/// and must dispose it.
		/// </summary>
		public TestClient Login(string user = "Admin", string password = "")
		{
			TestClient client = new TestClient(Port);
			TestClient.Reply reply = client.Login(Database, user, password);
			Assert.Equal(300, reply.Number);
			return client;
		}

		/// <summary>
		/// Stopping each listener releases the ports before the folder is deleted. An IOException
		/// from the delete is swallowed, leaving the folder behind.
		/// </summary>
		public void Dispose()
		{
			foreach (Listener listener in Server.Listeners)
			{
				listener.Stop();
			}
			try { Directory.Delete(Root, true); } catch (IOException) { }
		}
	}

	[CollectionDefinition("server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}
}
