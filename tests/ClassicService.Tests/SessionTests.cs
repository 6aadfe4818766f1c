/*
 * Tests the shared server at the protocol level: the licence state Startup saved, the challenge
 * and login exchange, refusal of an unknown protocol version, creating projects, adding files and
 * browsing, and the keep-alive, unknown and exit messages. AddFile and Deflate are public static
 * so ItemTests and ServiceTests use the same 104 add request. All tests log in through the same
 * fixture and database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Xunit;

namespace ClassicService.Tests
{
	[Collection("server")]
	public class SessionTests
	{
		private readonly ServerFixture _fx;

		public SessionTests(ServerFixture fx)
		{
			_fx = fx;
		}

		/// <summary>
		/// The DeflaterOutputStream is disposed first so the compressed stream is finished.
		/// MemoryStream.ToArray still returns the bytes after its stream has been closed.
		/// </summary>
		public static byte[] Deflate(byte[] data)
		{
			MemoryStream ms = new MemoryStream();
			using (DeflaterOutputStream zip = new DeflaterOutputStream(ms))
			{
				zip.Write(data, 0, data.Length);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Headers are Project, File and Log "added", followed by any extra name/value pairs in
		/// more. With compress, the body is deflated and Use-Compression plus Original-Size (the
		/// uncompressed length, "3000" for the binary test file) are added.
		/// </summary>
		public static TestClient.Reply AddFile(TestClient c, string project, string file, byte[] content, bool compress = false, params string[] more)
		{
			string[] headers = new[] { "Project", project, "File", file, "Log", "added" }.Concat(more).ToArray();
			if (!compress) return c.Request(104, content, headers);
			return c.Request(104, Deflate(content), headers.Concat(new[] { "Use-Compression", "yes", "Original-Size", content.Length.ToString() }).ToArray());
		}

		[Fact]
		public void StartupSavesTrialKeyAndLicences()
		{
			string prp = File.ReadAllText(Path.Combine(_fx.Root, "sossvr.prp"));
			// The fixture wrote no serial number, so Startup must have added a
			// server.serialnumbers line. Its value starts after the 21-character prefix and must
			// be 32 characters.
			string key = prp.Split('\n').Single(l => l.StartsWith("server.serialnumbers=")).Substring(21).Trim();
			Assert.Equal(32, key.Length);
			Assert.Equal(10, Server.LicenseCount);
			Assert.InRange((Server.ExpirationDate - DateTime.Now).TotalDays, 29, 31);
		}

		[Fact]
		public void ChallengeListsDatabasesAndLoginChecksPassword()
		{
			using (TestClient c = new TestClient(_fx.Port))
			{
				TestClient.Reply reply = c.Login(_fx.Database, "Admin", "");
				// The challenge precedes login with reply 200, and its first body line is the
				// database path.
				Assert.Equal(200, c.Challenge.Number);
				Assert.Equal(_fx.Database, c.Challenge.Lines[0]);
				Assert.Equal(300, reply.Number);
				Assert.NotNull(reply["Server-Version"]);
			}
			using (TestClient c = new TestClient(_fx.Port))
			{
				Assert.Equal(403, c.Login(_fx.Database, "Admin", "wrong").Number);
			}
			using (TestClient c = new TestClient(_fx.Port))
			{
				// A hand-built login that sends Encoded-Password, produced by ServerUtil.Rot47, in
				// place of Password.
				c.Challenge = c.Read();
				string rot47 = ServerUtil.Rot47("bob");
				Assert.Equal(300, c.Request(100, "Database", _fx.Database, "Username", "Bob", "Encoded-Password", rot47, "Protocol-Version", "5.0").Number);
			}
			// A client that leaves after the challenge leaves the server idle.
			using (TestClient c = new TestClient(_fx.Port))
			{
				c.Challenge = c.Read();
			}
			// The server runs inside this process, so process CPU time covers its threads. After
			// the client disconnects, more than 0.5 s of CPU in the following second would mean
			// the server is still busy with the closed connection.
			Thread.Sleep(500);
			TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
			Thread.Sleep(1000);
			Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalSeconds, 0, 0.5);
		}

		[Fact]
		public void LoginRefusesUnknownProtocolVersion()
		{
			using (TestClient c = new TestClient(_fx.Port))
			{
				c.Challenge = c.Read();
				// Protocol-Version 3.0 gets 408, while 5.0 is accepted.
				Assert.Equal(408, c.Request(100, "Database", _fx.Database, "Username", "Admin", "Password", "", "Protocol-Version", "3.0").Number);
			}
		}

		[Fact]
		public void CreateProjectsAddFilesAndBrowse()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Browse", "Log", "new").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Browse/Sub").Number);
				Assert.Equal(409, c.Request(103, "Project", "$/Browse/Sub").Number);

				byte[] text = Encoding.ASCII.GetBytes("line one\r\nline two\r\n");
				// 3000 bytes of i*7 wrapped to a byte, sent compressed to exercise the
				// Original-Size path.
				byte[] binary = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
				Assert.Equal(303, AddFile(c, "$/Browse", "a.txt", text).Number);
				Assert.Equal(303, AddFile(c, "$/Browse", "b.bin", binary, true).Number);
				Assert.Equal(409, AddFile(c, "$/Browse", "a.txt", text).Number);

				TestClient.Reply tree = c.Request(101, "Project", "$/");
				Assert.Equal(201, tree.Number);
				Assert.Contains("Browse", tree.Text);
				Assert.Contains("Sub", tree.Text);

				Assert.Equal(300, c.Request(134, "Project", "$/Browse/Sub").Number);
				Assert.Equal(401, c.Request(134, "Project", "$/Missing").Number);

				TestClient.Reply list = c.Request(102, "Project", "$/Browse");
				Assert.Equal(202, list.Number);
				string[] lines = list.Lines;
				int a = Array.IndexOf(lines, "a.txt");
				Assert.True(a >= 0, list.Text);
				Assert.Equal("1", lines[a + 1]);
				// The fourth line after the name is expected to be empty for a file added this
				// way.
				Assert.Equal("", lines[a + 4]);
				Assert.Contains("b.bin", lines);

				// Message 135 takes tab-separated full paths in its body. The reply fields come in
				// the same order: the existing file starts with "1|" and the missing one with
				// "-1".
				byte[] specs = Encoding.ASCII.GetBytes("$/Browse/a.txt\t$/Browse/none.txt");
				TestClient.Reply info = c.Request(135, specs);
				Assert.Equal(300, info.Number);
				string[] fields = info.Text.Split('\t');
				Assert.StartsWith("1|", fields[0]);
				Assert.StartsWith("-1", fields[1]);
			}
		}

		[Fact]
		public void KeepAliveUnknownMessageAndExit()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(300, c.Request(123).Number);
				Assert.Equal(407, c.Request(155).Number);
				// Message 199 is sent with no reply expected. A Read of 0 bytes shows the server
				// then closed the connection.
				c.Send(199, null);
				Assert.Equal(0, c.Stream.Read(new byte[1], 0, 1));
			}
		}
	}
}
