/*
 * Tests file operations on the shared server: get (105), check-out (106), undo check-out (107),
 * check-in (110), file info (112), project list (102), sharing a file (116) and a whole project
 * (125), branching (121), getting a project (111) and checking it out (115). Each test builds its
 * own project with NewProject and uses a project name no other test uses, because all tests share
 * one database. Requests that get several replies are sent with Send and then read back with a
 * fixed number of Read calls. The check-in test also calls MessageBody.Receive directly on a local
 * socket pair.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ClassicService.Tests
{
	[Collection("server")]
	public class FileTests
	{
		private readonly ServerFixture _fx;
		/// <summary>
		/// Text is 25 bytes: "first line\r\n" (12) plus "second line\r\n" (13).
		/// </summary>
		private static readonly byte[] Text = Encoding.ASCII.GetBytes("first line\r\nsecond line\r\n");
		/// <summary>
		/// Binary is 5000 bytes of i * 13 % 251, so every value lies in 0..250; for example, i = 20
		/// gives 260 % 251 = 9.
		/// </summary>
		private static readonly byte[] Binary = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13 % 251)).ToArray();

		public FileTests(ServerFixture fx)
		{
			_fx = fx;
		}

		/// <summary>
		/// Logs in as the fixture's default user, creates the project and adds each file, using
		/// Binary for names ending in ".bin" and Text for all others. The caller disposes the
		/// returned client, which stays logged in.
		/// </summary>
		private TestClient NewProject(string project, params string[] files)
		{
			TestClient c = _fx.Login();
			Assert.Equal(303, c.Request(103, "Project", project).Number);
			foreach (string file in files)
			{
				Assert.Equal(303, SessionTests.AddFile(c, project, file, file.EndsWith(".bin") ? Binary : Text).Number);
			}
			return c;
		}

		/// <summary>
		/// The extra header pairs are appended after Project and File.
		/// </summary>
		private static TestClient.Reply Get(TestClient c, string project, string file, params string[] more)
		{
			return c.Request(105, new[] { "Project", project, "File", file }.Concat(more).ToArray());
		}

		[Fact]
		public void GetFileReturnsContentPlainAndCompressed()
		{
			using (TestClient c = NewProject("$/FGet", "a.txt", "b.bin"))
			{
				// Runs every check twice, without and with Use-Compression. Only the compressed
				// reply for the binary file must carry Original-Size.
				foreach (string compress in new[] { null, "yes" })
				{
					TestClient.Reply text = Get(c, "$/FGet", "a.txt", "Use-Compression", compress);
					Assert.Equal(203, text.Number);
					Assert.Equal(Text, text.Body);
					Assert.Equal("1", text["Version"]);
					TestClient.Reply binary = Get(c, "$/FGet", "b.bin", "Use-Compression", compress);
					Assert.Equal(Binary, binary.Body);
					Assert.Equal(compress != null, binary["Original-Size"] != null);
				}
				Assert.Equal(401, Get(c, "$/FGet", "none.txt").Number);
			}
		}

		[Fact]
		public void CheckOutIsSeenByOthersAndRefusedToThem()
		{
			using (TestClient c = NewProject("$/FLock", "a.txt"))
			using (TestClient bob = _fx.Login("Bob", "bob"))
			{
				TestClient.Reply locked = c.Request(106, "Project", "$/FLock", "File", "a.txt", "Log", "editing");
				Assert.Equal(304, locked.Number);
				Assert.Equal("Admin", locked["Locked-By"]);
				// A second check-out of the same file, even by its owner, is refused with 410.
				Assert.Equal(410, c.Request(106, "Project", "$/FLock", "File", "a.txt").Number);

				TestClient.Reply info = bob.Request(112, "Project", "$/FLock", "File", "a.txt");
				Assert.Equal(205, info.Number);
				Assert.Equal("Admin", info["Locked-By"]);
				Assert.Equal("1", info["Num-Checkouts"]);
				Assert.Equal(Text.Length.ToString(), info["Size"]);
				Assert.Equal("text", info["Type"]);
				Assert.Equal(new[] { "Admin", "$/FLock" }, info.Lines.Take(2));
				Assert.Equal("editing", info.Lines[3]);

				string[] list = bob.Request(102, "Project", "$/FLock").Lines;
				// In the project list, the lock owner comes four lines after the file's name.
				Assert.Equal("Admin", list[Array.IndexOf(list, "a.txt") + 4]);

				TestClient.Reply refused = bob.Request(106, "Project", "$/FLock", "File", "a.txt");
				Assert.Equal(410, refused.Number);
				// The 410 refusal names the project and the file in its headers.
				Assert.Equal(new[] { "$/FLock", "a.txt" }, new[] { refused["Project"], refused["File"] });
				// Bob cannot undo Admin's check-out (402). A missing file gives 401, and a missing
				// File header gives 404.
				Assert.Equal(402, bob.Request(107, "Project", "$/FLock", "File", "a.txt").Number);
				Assert.Equal(401, c.Request(106, "Project", "$/FLock", "File", "none.txt").Number);
				Assert.Equal(404, c.Request(106, "Project", "$/FLock").Number);
			}
		}

		[Fact]
		public void UndoCheckOutReleasesTheFile()
		{
			using (TestClient c = NewProject("$/FUndo", "a.txt"))
			{
				// Undoing a check-out on a file that is not checked out is refused with 402.
				Assert.Equal(402, c.Request(107, "Project", "$/FUndo", "File", "a.txt").Number);
				Assert.Equal(304, c.Request(106, "Project", "$/FUndo", "File", "a.txt", "Remove Local Copy", "yes").Number);
				TestClient.Reply undone = c.Request(107, "Project", "$/FUndo", "File", "a.txt");
				Assert.Equal(302, undone.Number);
				Assert.Equal("1", undone["Version"]);
				TestClient.Reply info = c.Request(112, "Project", "$/FUndo", "File", "a.txt");
				Assert.Null(info["Locked-By"]);
				Assert.Equal("0", info["Num-Checkouts"]);
			}
		}

		[Fact]
		public void CheckInStoresANewVersion()
		{
			using (TestClient c = NewProject("$/FCheckin", "a.txt"))
			{
				byte[] changed = Encoding.ASCII.GetBytes("changed\r\ncontent\r\n");
				// A check-in without a prior check-out is refused with 402.
				Assert.Equal(402, c.Request(110, changed, "Project", "$/FCheckin", "File", "a.txt").Number);
				// Refused check-ins still read their body: the next request is answered as sent.
				Assert.Equal(404, c.Request(110, changed, "Project", "$/FCheckin", "File", "a.txt", "Use-Compression", "yes").Number);
				// A file name containing ".." is refused with 400, and request 123 then gets its
				// own 300, so the connection is still in step after three refused bodies.
				Assert.Equal(400, c.Request(110, changed, "Project", "$/FCheckin", "File", "../../a.txt").Number);
				Assert.Equal(300, c.Request(123).Number);
				Assert.Equal(304, c.Request(106, "Project", "$/FCheckin", "File", "a.txt").Number);

				// Keep-Checked-Out stores version 2 and keeps the lock held by Admin.
				TestClient.Reply done = c.Request(110, changed, "Project", "$/FCheckin", "File", "a.txt", "Log", "fixed", "Keep-Checked-Out", "yes");
				Assert.Equal(301, done.Number);
				Assert.Equal("2", done["Version"]);
				Assert.Equal("Admin", done["Locked-By"]);

				byte[] third = Binary;
				// The body is compressed with SessionTests.Deflate and Original-Size gives its
				// unpacked length. Without Keep-Checked-Out this check-in, version 3, releases the
				// lock.
				TestClient.Reply last = c.Request(110, SessionTests.Deflate(third), "Project", "$/FCheckin", "File", "a.txt",
					"Use-Compression", "yes", "Original-Size", third.Length.ToString());
				Assert.Equal(301, last.Number);
				Assert.Equal("3", last["Version"]);
				Assert.Null(last["Locked-By"]);

				Assert.Equal(third, Get(c, "$/FCheckin", "a.txt").Body);
				// Older versions are still read back through the Version header.
				Assert.Equal(changed, Get(c, "$/FCheckin", "a.txt", "Version", "2").Body);
				Assert.Equal(Text, Get(c, "$/FCheckin", "a.txt", "Version", "1").Body);
			}
			// A body received into a file that holds longer content replaces it whole.
			string file = Path.Combine(_fx.Root, "received.txt");
			File.WriteAllBytes(file, Binary);
			// Port 0 lets the system pick a free port, which is then read from LocalEndpoint.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
			using (Socket server = listener.AcceptSocket())
			{
				client.GetStream().Write(Text, 0, Text.Length);
				// Receives Text's 25 bytes into the file that already holds 5000 bytes; afterwards
				// the file must contain exactly those 25 bytes.
				MessageBody.Receive(file, server, 0, Text.Length, null).Dispose();
			}
			listener.Stop();
			Assert.Equal(Text, File.ReadAllBytes(file));
		}

		[Fact]
		public void SharedFileFollowsUntilBranched()
		{
			using (TestClient c = NewProject("$/FShareA", "s.txt"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/FShareB").Number);
				// After sharing, $/FShareB shows the same content, and a check-in through
				// $/FShareA is seen there, with Num-Links 2.
				TestClient.Reply shared = c.Request(116, "Project", "$/FShareA", "File", "s.txt", "Share-Project", "$/FShareB");
				Assert.Equal(203, shared.Number);
				Assert.Equal(Text, Get(c, "$/FShareB", "s.txt").Body);

				byte[] v2 = Encoding.ASCII.GetBytes("shared change\r\n");
				Assert.Equal(304, c.Request(106, "Project", "$/FShareA", "File", "s.txt").Number);
				Assert.Equal(301, c.Request(110, v2, "Project", "$/FShareA", "File", "s.txt").Number);
				Assert.Equal(v2, Get(c, "$/FShareB", "s.txt").Body);
				Assert.Equal("2", c.Request(112, "Project", "$/FShareB", "File", "s.txt")["Num-Links"]);

				// Request 121 branches the file in $/FShareB. A later check-in in $/FShareA
				// changes only $/FShareA's copy.
				Assert.Equal(300, c.Request(121, "Project", "$/FShareB", "File", "s.txt", "Log", "own copy").Number);
				Assert.Equal(304, c.Request(106, "Project", "$/FShareA", "File", "s.txt").Number);
				Assert.Equal(301, c.Request(110, Text, "Project", "$/FShareA", "File", "s.txt").Number);
				Assert.Equal(Text, Get(c, "$/FShareA", "s.txt").Body);
				Assert.Equal(v2, Get(c, "$/FShareB", "s.txt").Body);
				Assert.Equal(401, c.Request(121, "Project", "$/FShareB", "File", "none.txt").Number);
			}
		}

		[Fact]
		public void ShareWithBranchAfterShareGivesOwnCopies()
		{
			using (TestClient c = NewProject("$/FSPSrc", "a.txt", "b.bin"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/FSPDst").Number);
				// With Branch After Share, the shared file is branched at once, so its Num-Links
				// is 1.
				Assert.Equal(203, c.Request(116, "Project", "$/FSPSrc", "File", "a.txt", "Share-Project", "$/FSPDst", "Branch After Share", "yes").Number);
				Assert.Equal("1", c.Request(112, "Project", "$/FSPDst", "File", "a.txt")["Num-Links"]);

				// Request 125 shares the whole project under the new name Copy. It gets one 203
				// per file and then a closing 300. The file replies are found by their File header
				// rather than by position.
				c.Send(125, null, "Project", "$/FSPSrc", "Share-Project", "$/FSPDst", "New Project Name", "Copy", "Branch After Share", "yes");
				TestClient.Reply[] replies = { c.Read(), c.Read(), c.Read() };
				Assert.Equal(new[] { 203, 203, 300 }, replies.Select(r => r.Number));
				Assert.Equal(Binary, replies.Single(r => r["File"] == "b.bin").Body);
				Assert.Equal("1", c.Request(112, "Project", "$/FSPDst/Copy", "File", "b.bin")["Num-Links"]);
			}
		}

		[Fact]
		public void GetAndCheckOutWholeProject()
		{
			using (TestClient c = NewProject("$/FProj", "a.txt", "b.bin"))
			using (TestClient bob = _fx.Login("Bob", "bob"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/FProj/Sub").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/FProj/Sub", "c.txt", Text).Number);
				// Bob checks out b.bin before Admin's project check-out, so that file keeps Bob as
				// its Locked-By.
				Assert.Equal(304, bob.Request(106, "Project", "$/FProj", "File", "b.bin").Number);

				// Getting the flat project gives one 203 for each of its two files, then 300. The
				// file in the subproject is not included.
				c.Send(111, null, "Project", "$/FProj");
				TestClient.Reply[] flat = { c.Read(), c.Read(), c.Read() };
				Assert.Equal(new[] { 203, 203, 300 }, flat.Select(r => r.Number));

				// A recursive check-out also reaches $/FProj/Sub, so there are three file replies,
				// and Num-Files in the closing reply is 3. b.bin's content still comes back even
				// though Bob keeps the lock.
				c.Send(115, null, "Project", "$/FProj", "Recursive", "yes", "Log", "all", "Use-Compression", "yes");
				TestClient.Reply[] all = { c.Read(), c.Read(), c.Read(), c.Read() };
				Assert.Equal(new[] { 203, 203, 203, 300 }, all.Select(r => r.Number));
				Assert.Equal("3", all[3]["Num-Files"]);
				TestClient.Reply sub = all.Single(r => r["File"] == "c.txt");
				Assert.Equal("$/FProj/Sub", sub["Project"]);
				Assert.Equal(Text, sub.Body);
				Assert.Equal("Admin", sub["Locked-By"]);
				Assert.Equal("Bob", all.Single(r => r["File"] == "b.bin")["Locked-By"]);
				Assert.Equal(Binary, all.Single(r => r["File"] == "b.bin").Body);

				// Getting a project that does not exist gives 401.
				Assert.Equal(401, c.Request(111, "Project", "$/FProj/None").Number);
			}
		}
	}
}
