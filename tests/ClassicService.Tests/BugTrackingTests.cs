/*
 * Runs the bug-tracking web service in stubs/DragnetWebService as a child process and tests the
 * server's bug requests, 131 (list) and 132 (comment or resolve), against it. DragnetStubFixture
 * is shared by the test class through IClassFixture. It finds the service folder, builds the host
 * if its exe is missing, copies the sample data to a temp file and waits until the WSDL is served.
 * Each test instance resets that data and points the static Server.BugTrackingURL at the fixture,
 * then restores the earlier URL in Dispose. Tests read the XML data file directly through Item to
 * see what the service wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ClassicService;
using Xunit;

namespace ClassicService.Tests
{
	/// <summary>
	/// The stand-in bug-tracking service (stubs/DragnetWebService) on a free loopback port, run by
	/// its own ASP.NET host (bin/DragnetWebServiceStub.exe, with xsp4's options; Debian's xsp4
	/// itself does not start under Mono 6.8), over a temp copy of its sample data file.
	/// </summary>
	public class DragnetStubFixture : IDisposable
	{
		public string StubFolder;
		public string DataFile;
		public int Port;
		public string Url;
		private Process _process;
		/// <summary>
		/// Collects stdout and stderr together. The handlers run on other threads, hence the lock.
		/// The text appears in the exception thrown when startup fails.
		/// </summary>
		private readonly StringBuilder _output = new StringBuilder();

		public DragnetStubFixture()
		{
			StubFolder = FindStubFolder();
			string exe = Path.Combine(StubFolder, "bin", "DragnetWebServiceStub.exe");
			if (!File.Exists(exe))
			{
				// Builds only when the exe is missing; the assertion that follows reports the path
				// if the build did not produce it.
				Run("dotnet", "build \"" + Path.Combine(StubFolder, "DragnetWebServiceStub.csproj") + "\"");
			}
			Assert.True(File.Exists(exe), "the stand-in is not built: " + exe);

			// A GUID-named temp folder gives each fixture its own data copy, and Dispose deletes
			// the whole folder.
			string dir = Path.Combine(Path.GetTempPath(), "dragnet-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			DataFile = Path.Combine(dir, "dragnet-data.xml");
			ResetData();

			Port = ServerFixture.FreePort();
			Url = "http://127.0.0.1:" + Port;
			ProcessStartInfo psi = new ProcessStartInfo("mono",
				"\"" + exe + "\" --address 127.0.0.1 --port " + Port + " --root \"" + StubFolder + "\" --nonstop");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			// The copy's path is given to the child process through the DRAGNET_DATA_FILE
			// environment variable.
			psi.EnvironmentVariables["DRAGNET_DATA_FILE"] = DataFile;
			_process = Process.Start(psi);
			// The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
			// the asynchronous reads.
			_process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
			_process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();

			// Ready when it serves the WSDL (the first request starts the ASP.NET application).
			DateTime until = DateTime.Now.AddSeconds(90);
			while (true)
			{
				try
				{
					using (WebClient wc = new WebClient())
					{
						// A page that contains the QueryMyItems operation counts as ready. A
						// WebException, or a page without that name, means the loop polls again
						// after 250 ms.
						if (wc.DownloadString(Url + "/DragnetWebService.asmx?wsdl").Contains("QueryMyItems"))
							break;
					}
				}
				catch (WebException)
				{
				}
				// If the child exits, or the 90-second deadline passes, the collected output is
				// taken first, then Dispose kills the process and deletes the temp folder, and the
				// exception carries that output.
				if (_process.HasExited || DateTime.Now > until)
				{
					string output;
					lock (_output) output = _output.ToString();
					Dispose();
					throw new Exception("the stand-in bug-tracking service did not start: " + output);
				}
				Thread.Sleep(250);
			}
		}

		/// <summary>Puts the sample data file back (the service reads it on every call).</summary>
		public void ResetData()
		{
			// Overwrites the copy with the sample file, so each test starts from the same items
			// and statuses.
			File.Copy(Path.Combine(StubFolder, "App_Data", "dragnet-data.xml"), DataFile, true);
		}

		public XElement Item(int id)
		{
			// Single throws if no item, or more than one item, has this id.
			return XDocument.Load(DataFile).Root.Element("items").Elements("item").Single(e => (int)e.Attribute("id") == id);
		}

		private static string FindStubFolder()
		{
			// Walks up from the test's base directory, one parent at a time, to the first folder
			// whose stubs/DragnetWebService holds DragnetWebService.asmx, and throws if none does
			// up to the root.
			for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
			{
				string candidate = Path.Combine(d.FullName, "stubs", "DragnetWebService");
				if (File.Exists(Path.Combine(candidate, "DragnetWebService.asmx")))
					return candidate;
			}
			throw new DirectoryNotFoundException("stubs/DragnetWebService not found above " + AppDomain.CurrentDomain.BaseDirectory);
		}

		private static void Run(string file, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args);
			psi.UseShellExecute = false;
			using (Process p = Process.Start(psi))
			{
				// Waits up to 300000 ms (5 minutes). The exit code is not read, so success is
				// judged by the exe existing afterwards.
				p.WaitForExit(300000);
			}
		}

		public void Dispose()
		{
			if (_process != null)
			{
				try
				{
					// InvalidOperationException is ignored, for example when the process exits
					// between the HasExited check and Kill. An IOException from deleting the
					// folder is also ignored.
					if (!_process.HasExited)
					{
						_process.Kill();
						_process.WaitForExit(10000);
					}
				}
				catch (InvalidOperationException)
				{
				}
				_process.Dispose();
				_process = null;
			}
			try
			{
				Directory.Delete(Path.GetDirectoryName(DataFile), true);
			}
			catch (IOException)
			{
			}
		}
	}

	[Collection("server")]
	public class BugTrackingTests : IClassFixture<DragnetStubFixture>, IDisposable
	{
		private readonly ServerFixture _server;
		private readonly DragnetStubFixture _stub;
		private readonly string _savedUrl;

		public BugTrackingTests(ServerFixture server, DragnetStubFixture stub)
		{
			_server = server;
			_stub = stub;
			// Server.BugTrackingURL is static, so each test saves it here and Dispose puts it back
			// for the other classes in the collection.
			_savedUrl = Server.BugTrackingURL;
			_stub.ResetData();
			Server.BugTrackingURL = _stub.Url;
		}

		public void Dispose()
		{
			Server.BugTrackingURL = _savedUrl;
		}

		/// <summary>
		/// Expects reply 209 and returns the non-empty body lines, each of the form id, tab,
		/// status, tab, title.
		/// </summary>
		private static string[] Bugs(TestClient.Reply reply)
		{
			Assert.Equal(209, reply.Number);
			return reply.Lines.Where(l => l.Length > 0).ToArray();
		}

		[Fact]
		public void GetBugs_ListsTheItemsAssignedToTheUser()
		{
			// A trailing slash on server.bugtracking.url is allowed.
			Server.BugTrackingURL = _stub.Url + "/";
			using (TestClient client = _server.Login())
			{
				TestClient.Reply reply = client.Request(131, "Bug-Tracking-Username", "dev", "Bug-Tracking-Password", "dev");
				Assert.Equal(new[]
				{
					"101\tOpen\tCheck-in fails on files with a plus sign in the name",
					"102\tIn Progress\tHistory shows the wrong date for labels",
				}, Bugs(reply));

				// The other user sees their own item; compressed replies work too.
				reply = client.Request(131, "Bug-Tracking-Username", "qa", "Bug-Tracking-Password", "qa", "Use-Compression", "yes");
				Assert.Equal(new[] { "103\tOpen\tInstaller misses the sample database" }, Bugs(reply));
			}
		}

		[Fact]
		public void Login_AdvertisesBugTrackingWhenAUrlIsSet()
		{
			using (TestClient client = new TestClient(_server.Port))
			{
				TestClient.Reply reply = client.Login(_server.Database, "Admin", "");
				Assert.Equal(300, reply.Number);
				Assert.Equal("yes", reply["Support-Bug-Tracking"]);
			}
		}

		[Fact]
		public void UpdateBugs_CommentsOnAndResolvesTheBugs()
		{
			using (TestClient client = _server.Login())
			{
				// The ids are sent as "101, 102", with a space after the comma.
				TestClient.Reply reply = client.Request(132, "Bug-IDs", "101, 102", "Resolve-Bugs", "yes",
					"Log", "Fixed by check-in 42", "Bug-Tracking-Username", "dev", "Bug-Tracking-Password", "dev");
				Assert.Equal(300, reply.Number);

				foreach (int id in new[] { 101, 102 })
				{
					XElement item = _stub.Item(id);
					// Resolving sets status "3", which the list then shows as Resolved. Item 103
					// is not named, so it must keep status "1".
					Assert.Equal("3", (string)item.Attribute("status"));
					XElement comment = item.Elements("comment").Last();
					// The comment is written under the bug-tracking user "dev" with the Log text
					// as its content.
					Assert.Equal("dev", (string)comment.Attribute("user"));
					Assert.Equal("Fixed by check-in 42", comment.Value);
				}
				Assert.Equal("1", (string)_stub.Item(103).Attribute("status"));

				// The session keeps the bug-tracking login; the list shows the new state.
				Assert.Equal(new[]
				{
					"101\tResolved\tCheck-in fails on files with a plus sign in the name",
					"102\tResolved\tHistory shows the wrong date for labels",
				}, Bugs(client.Request(131)));

				// Without Resolve-Bugs only the comment is added.
				reply = client.Request(132, "Bug-IDs", "103", "Log", "Looked at it");
				Assert.Equal(300, reply.Number);
				Assert.Equal("1", (string)_stub.Item(103).Attribute("status"));
				Assert.Equal("Looked at it", _stub.Item(103).Elements("comment").Last().Value);
			}
		}

		[Fact]
		public void WrongBugTrackingLogin_Answers423()
		{
			using (TestClient client = _server.Login())
			{
				// A wrong bug-tracking password gives 423, and so does a session that never sent
				// bug-tracking credentials.
				Assert.Equal(423, client.Request(131, "Bug-Tracking-Username", "dev", "Bug-Tracking-Password", "wrong").Number);
				// No bug-tracking login at all.
				using (TestClient other = _server.Login())
				{
					Assert.Equal(423, other.Request(131).Number);
				}
			}
		}

		[Fact]
		public void UnreachableOrMissingUrl_Answers424()
		{
			using (TestClient client = _server.Login())
			{
				// A loopback port from FreePort with nothing listening makes the service
				// unreachable. Both 131 and 132 then answer 424, as do a URL that cannot be parsed
				// and a null URL.
				Server.BugTrackingURL = "http://127.0.0.1:" + ServerFixture.FreePort();
				Assert.Equal(424, client.Request(131, "Bug-Tracking-Username", "dev", "Bug-Tracking-Password", "dev").Number);
				Assert.Equal(424, client.Request(132, "Bug-IDs", "101", "Log", "x").Number);

				Server.BugTrackingURL = "not a url";
				Assert.Equal(424, client.Request(131).Number);

				Server.BugTrackingURL = null;
				Assert.Equal(424, client.Request(131).Number);
			}
		}

		[Fact]
		public void ServiceError_Answers425()
		{
			using (TestClient client = _server.Login())
			{
				TestClient.Reply reply = client.Request(132, "Bug-IDs", "999", "Log", "x",
					"Bug-Tracking-Username", "dev", "Bug-Tracking-Password", "dev");
				// Item 999 is not in the data, so the service call fails and the server answers
				// 425. The next request on the same session still gets dev's two items.
				Assert.Equal(425, reply.Number);
				// The session goes on.
				Assert.Equal(2, Bugs(client.Request(131)).Length);
			}
		}
	}
}
