/*
 * Runs the built service as a separate process under mono-service, the way a user would start it,
 * rather than in this process. Every test gets a new instance with its own temporary folder, free
 * port, database file, prp and copies of the built binaries. Start launches the service, waits
 * until the port accepts connections and reads the process id from the lock file; Stop sends
 * SIGTERM and waits for /proc to drop that id. Optional registration of a type library in a
 * private Mono registry, and edits to the copied .config, decide which interface the service
 * chooses. The tests read that choice from sossvr.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace ClassicService.Tests
{
	/// <summary>
	/// The service as a user starts it: ClassicService.exe under mono-service in a folder of its own,
	/// with a Mono registry of its own (MONO_REGISTRY_PATH) where stubs/register-ssapi.sh registers ssapi.dll.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder and port.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "classic-svc-" + Guid.NewGuid().ToString("N"));
		private readonly int _port = ServerFixture.FreePort();
		private string Database { get { return Path.Combine(_dir, "db", "srcsafe.ini"); } }
		private string Registry { get { return Path.Combine(_dir, "registry"); } }

		public ServiceTests()
		{
			Directory.CreateDirectory(Path.Combine(_dir, "db"));
			File.WriteAllText(Database, "Multiple_Checkouts = No\r\n");
			File.WriteAllText(Path.Combine(_dir, "sossvr.prp"),
				"server.ip=127.0.0.1\nserver.logreversedns=false\nserver.unsecure.port=" + _port + "\n" +
				"server.database=" + Database + "\nserver.tempfolder=" + Path.Combine(_dir, "temp") + "\n");
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			// Copies every .dll and any file whose name starts with ClassicService.exe, which
			// includes the executable and its .config that
			// NoFinEnumListedVss6ServesThroughPlainVss6 edits.
			foreach (string file in Directory.GetFiles(bin).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("ClassicService.exe")))
			{
				File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
			}
		}

		/// <summary>
		/// Every child process gets MONO_REGISTRY_PATH pointing at this test's registry folder.
		/// Standard output is read to the end before standard error, and both are returned
		/// together.
		/// </summary>
		private static string Run(string file, string args, string registry)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			using (Process p = Process.Start(psi))
			{
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		private void Register(string version)
		{
			// Version "6" registers one type-library DLL from the copied binaries and any other
			// value registers the other, using the script copied next to the test binaries.
			Run("bash", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "register-ssapi.sh") + " " + version + " " + Path.Combine(_dir, version == "6" ? "SourceSafe6TypeLib.dll" : "SourceSafe2005TypeLib.dll"), Registry);
		}

		private int Start()
		{
			// Polls up to 100 times, 200 ms apart, for about 20 seconds. Any failure to connect, a
			// missing lock file or an unparsable id leads to another try, and after the last try
			// the exception carries the service log.
			Run("mono-service", "-d:" + _dir + " -l:" + Path.Combine(_dir, "svc.lock") + " " + Path.Combine(_dir, "ClassicService.exe"), Registry);
			for (int i = 0; i < 100; i++)
			{
				try
				{
					new System.Net.Sockets.TcpClient("127.0.0.1", _port).Close();
					return int.Parse(File.ReadAllText(Path.Combine(_dir, "svc.lock")).Trim());
				}
				catch (Exception)
				{
					Thread.Sleep(200);
				}
			}
			throw new Exception("the service did not start: " + Log);
		}

		private void Stop(int pid)
		{
			// After SIGTERM, waits up to about 10 seconds (100 × 100 ms) for /proc/<pid> to vanish
			// before asserting the process is gone.
			Run("kill", "-TERM " + pid, Registry);
			for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++) Thread.Sleep(100);
			Assert.False(Directory.Exists("/proc/" + pid), "the service did not stop");
		}

		/// <summary>
		/// Empty when the service has not written its log yet, so the Contains checks fail instead
		/// of throwing.
		/// </summary>
		private string Log { get { string log = Path.Combine(_dir, "sossvr.log"); return File.Exists(log) ? File.ReadAllText(log) : ""; } }

		[Fact]
		public void ServiceStartsServesAndStopsCleanly()
		{
			int pid = Start();
			// Ten connections are opened and logged in, then stay open without further requests
			// while the service is stopped.
			TestClient[] idle = Enumerable.Range(0, 10).Select(i => new TestClient(_port)).ToArray();
			try
			{
				Assert.All(idle, c => Assert.Equal(300, c.Login(Database, "Admin", "").Number));
				Assert.Contains(Database, Log);
				Assert.Contains("listen for connections on unsecure port " + _port, Log);
				// While running, the service keeps at least one subfolder in its temp folder.
				// After it stops, the folder must be empty again.
				Assert.NotEmpty(Directory.GetDirectories(Path.Combine(_dir, "temp")));
			}
			finally
			{
				Stop(pid);
			}
			// Idle sessions are closed without a message they did not ask for.
			Assert.All(idle, c => Assert.Equal(0, c.Stream.Read(new byte[1], 0, 1)));
			Assert.Empty(Directory.GetDirectories(Path.Combine(_dir, "temp")));
		}

		/// <summary>Logs in and runs the tree, file list, get and check-in requests through the interface the server chose.</summary>
		private TestClient.Reply ServeRequests()
		{
			using (TestClient c = new TestClient(_port))
			{
				TestClient.Reply login = c.Login(Database, "Admin", "");
				Assert.Equal(300, login.Number);
				Assert.Equal(303, c.Request(103, "Project", "$/P").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/P", "f.txt", Encoding.ASCII.GetBytes("one\r\n")).Number);
				Assert.Contains("P", c.Request(101, "Project", "$/").Text);
				TestClient.Reply list = c.Request(102, "Project", "$/P");
				Assert.Equal(new[] { "f.txt", "1" }, list.Lines.Take(2));
				// The 106 request must get 304 before the body is sent with 110 (301). The
				// following 105 get must return the new text as version 2.
				Assert.Equal(304, c.Request(106, "Project", "$/P", "File", "f.txt").Number);
				Assert.Equal(301, c.Request(110, Encoding.ASCII.GetBytes("two\r\n"), "Project", "$/P", "File", "f.txt").Number);
				TestClient.Reply file = c.Request(105, "Project", "$/P", "File", "f.txt");
				Assert.Equal("two\r\n", file.Text);
				Assert.Equal("2", file["Version"]);
				// The login reply is returned so ServeThrough can check the SSAPI-Version-2005
				// header it carries.
				return login;
			}
		}

		/// <summary>Starts the service, checks the interface its log names and serves those requests through it.</summary>
		private void ServeThrough(string strInterface, string ssapi2005)
		{
			int pid = Start();
			try
			{
				Assert.Contains(strInterface, Log);
				// The indexer gives null for a missing header, so an expected value of null means
				// the login reply does not carry the header.
				Assert.Equal(ssapi2005, ServeRequests()["SSAPI-Version-2005"]);
			}
			finally
			{
				Stop(pid);
			}
		}

		[Fact]
		public void WithoutRegistrationServesThroughVss6EnumerationCompletion()
		{
			ServeThrough("Visual SourceSafe 6 (enumeration completion) Interface", null);
		}

		[Fact]
		public void RegisteredVss2005ServesThroughVss2005()
		{
			Register("2005");
			ServeThrough("Visual SourceSafe 2005 Interface", "yes");
		}

		[Fact]
		public void NoFinEnumListedVss6ServesThroughPlainVss6()
		{
			Register("6");
			string config = Path.Combine(_dir, "ClassicService.exe.config");
			// Replaces the empty no-fin-enum setting in the copied config with an entry for
			// version 6. If the text is not found, Replace changes nothing and the log check
			// fails.
			File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"no-fin-enum\" value=\"\"", "key=\"no-fin-enum\" value=\"vss6=^6\\.0\""));
			ServeThrough("Visual SourceSafe 6 (non-enumeration optimized) Interface", null);
		}

		public void Dispose()
		{
			// Any failure to delete the folder is ignored.
			try { Directory.Delete(_dir, true); } catch { }
		}
	}
}
