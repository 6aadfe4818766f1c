/*
 * Drives the server's delete, purge, recover, rename, move and deploy requests over a live
 * protocol session and checks what each leaves behind. Each test logs in through the shared
 * fixture, builds its own projects under paths no other test uses, sends numbered requests and
 * asserts the reply numbers. It then re-reads the file list (102) or project tree (101) to see the
 * effect. All tests in the "server" collection share one server and one database, so names created
 * here persist for later tests. The Files and Projects helpers assert the listing reply code
 * themselves, so a broken listing fails at the helper rather than in a later lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ClassicService.Tests
{
	/// <summary>
	/// Delete (113), purge (128), recover (127), rename (114), move file (130), move project (129)
	/// and deploy (120).
	/// </summary>
	[Collection("server")]
	public class ItemTests
	{
		/// <summary>
		/// Shared for the whole collection; the database it serves keeps every project earlier
		/// tests created, which is why each test picks distinct project names.
		/// </summary>
		private readonly ServerFixture _fx;

		public ItemTests(ServerFixture fx)
		{
			_fx = fx;
		}

		/// <summary>
		/// ASCII bytes used as file contents for SessionTests.AddFile; the deploy tests later
		/// compare them with File.ReadAllText.
		/// </summary>
		private static byte[] Text(string s)
		{
			return Encoding.ASCII.GetBytes(s);
		}

		/// <summary>
		/// Sends 102 for the project, requires reply 202 and returns the body split on CRLF. Each
		/// file name is followed by further lines, and the tests read the line right after the name
		/// as its version.
		/// </summary>
		private static string[] Files(TestClient c, string project)
		{
			TestClient.Reply list = c.Request(102, "Project", project);
			Assert.Equal(202, list.Number);
			return list.Lines;
		}

		/// <summary>
		/// Sends 101 and requires reply 201. The tree body is returned as CRLF lines so a test can
		/// check whether a subproject name is among them.
		/// </summary>
		private static string[] Projects(TestClient c, string project)
		{
			TestClient.Reply tree = c.Request(101, "Project", project);
			Assert.Equal(201, tree.Number);
			return tree.Lines;
		}

		[Fact]
		public void DeletedFileLeavesListAndRecoversWithHistory()
		{
			using (TestClient c = _fx.Login())
			{
				// 303 is the reply these tests expect both for a new project (103) and for an
				// added file (104).
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsDel").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsDel", "gone.txt", Text("kept\r\n")).Number);

				// Delete answers 300 and the name must no longer appear in the 102 listing.
				Assert.Equal(300, c.Request(113, "Project", "$/ItemsDel", "File", "gone.txt").Number);
				Assert.DoesNotContain("gone.txt", Files(c, "$/ItemsDel"));

				// After recover (127) the name is back and the line after it reads "1". Recovery
				// therefore restores the original single version rather than adding one.
				Assert.Equal(300, c.Request(127, "Project", "$/ItemsDel", "File", "gone.txt").Number);
				string[] lines = Files(c, "$/ItemsDel");
				int at = Array.IndexOf(lines, "gone.txt");
				// Joining the lines into the failure message shows the whole listing when the name
				// is missing.
				Assert.True(at >= 0, string.Join("|", lines));
				Assert.Equal("1", lines[at + 1]);
				// The history reply (108, expected 204) starts with version "1" by "Admin" and has
				// exactly seven lines. Any extra line produced by the delete or recover makes this
				// count fail.
				TestClient.Reply history = c.Request(108, "Project", "$/ItemsDel", "File", "gone.txt");
				Assert.Equal(204, history.Number);
				Assert.Equal(new[] { "1", "Admin" }, history.Lines.Take(2));
				Assert.Equal(7, history.Lines.Length);
			}
		}

		[Fact]
		public void PurgedOrPermanentlyDeletedItemsCannotBeRecovered()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsPurge").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsPurge", "p.txt", Text("p")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsPurge", "q.txt", Text("q")).Number);

				// Purge takes only a deleted item.
				Assert.Equal(401, c.Request(128, "Project", "$/ItemsPurge", "File", "p.txt").Number);
				// Once p.txt is deleted, purge succeeds. A later recover then gets 401, the same
				// code as for an item that never existed.
				Assert.Equal(300, c.Request(113, "Project", "$/ItemsPurge", "File", "p.txt").Number);
				Assert.Equal(300, c.Request(128, "Project", "$/ItemsPurge", "File", "p.txt").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/ItemsPurge", "File", "p.txt").Number);

				// A delete carrying "Permanent: yes" has the same effect as delete plus purge:
				// recover is refused with 401 and the name is gone from the list.
				Assert.Equal(300, c.Request(113, "Project", "$/ItemsPurge", "File", "q.txt", "Permanent", "yes").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/ItemsPurge", "File", "q.txt").Number);
				Assert.DoesNotContain("q.txt", Files(c, "$/ItemsPurge"));
			}
		}

		[Fact]
		public void DeleteRecoverAndPurgeWholeProject()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsTree").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsTree/Sub").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsTree/Sub", "s.txt", Text("s")).Number);

				// Without a File header, 113 acts on the project itself, and the subproject is
				// deleted together with its file.
				Assert.Equal(300, c.Request(113, "Project", "$/ItemsTree/Sub").Number);
				// A deleted project answers 134 with 401, the code SessionTests gets for a project
				// that never existed.
				Assert.Equal(401, c.Request(134, "Project", "$/ItemsTree/Sub").Number);
				Assert.Equal(300, c.Request(127, "Project", "$/ItemsTree/Sub").Number);
				// Recovering the project also brings back the file it held.
				Assert.Contains("s.txt", Files(c, "$/ItemsTree/Sub"));

				// The trailing slash names the same project. The purge without the slash that
				// follows only succeeds because this delete took effect.
				Assert.Equal(300, c.Request(113, "Project", "$/ItemsTree/Sub/").Number);
				Assert.Equal(300, c.Request(128, "Project", "$/ItemsTree/Sub").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/ItemsTree/Sub").Number);
			}
		}

		[Fact]
		public void RecoverIsRefusedWhileALiveItemHasTheName()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsTwice").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsTwice", "t.txt", Text("old")).Number);
				Assert.Equal(300, c.Request(113, "Project", "$/ItemsTwice", "File", "t.txt").Number);
				// Adding a new file under the name of a deleted one is allowed (303).
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsTwice", "t.txt", Text("new")).Number);
				// Recovering the deleted t.txt then collides with the live file of the same name
				// and is expected to get 409.
				Assert.Equal(409, c.Request(127, "Project", "$/ItemsTwice", "File", "t.txt").Number);
			}
		}

		[Fact]
		public void RenamedFileAndProjectAreFoundUnderTheNewNameOnly()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsRen").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsRen", "old.txt", Text("r")).Number);
				// Rename is message 114: File names the item and Name gives the new bare name in
				// the same project.
				Assert.Equal(300, c.Request(114, "Project", "$/ItemsRen", "File", "old.txt", "Name", "new.txt").Number);
				string[] files = Files(c, "$/ItemsRen");
				Assert.Contains("new.txt", files);
				Assert.DoesNotContain("old.txt", files);

				// Without File the project itself is renamed. Name is a bare name, and the reply's
				// Project header carries the new full path, here "$/ItemsRenamed".
				TestClient.Reply renamed = c.Request(114, "Project", "$/ItemsRen", "Name", "ItemsRenamed");
				Assert.Equal(300, renamed.Number);
				Assert.Equal("$/ItemsRenamed", renamed["Project"]);
				// The old path answers 134 with 401, and the file is listed under the new path.
				Assert.Equal(401, c.Request(134, "Project", "$/ItemsRen").Number);
				Assert.Contains("new.txt", Files(c, "$/ItemsRenamed"));
			}
		}

		[Fact]
		public void RenameRefusesTakenOrBadNamesAndNeedsName()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsRenBad").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsRenBad", "a.txt", Text("a")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsRenBad", "b.txt", Text("b")).Number);
				// "B.TXT" collides with the existing "b.txt", so name clashes are expected to be
				// found regardless of case and answered with 409.
				Assert.Equal(409, c.Request(114, "Project", "$/ItemsRenBad", "File", "a.txt", "Name", "B.TXT").Number);
				// A name containing "/" is refused with 400 rather than being treated as a path.
				Assert.Equal(400, c.Request(114, "Project", "$/ItemsRenBad", "File", "a.txt", "Name", "x/y.txt").Number);
				// A rename with no Name header is answered with 404. The same code appears
				// elsewhere in this file when a request lacks a header it needs.
				Assert.Equal(404, c.Request(114, "Project", "$/ItemsRenBad", "File", "a.txt").Number);
				// A change of case only on the item's own name succeeds, so the clash check does
				// not count the item against itself.
				Assert.Equal(300, c.Request(114, "Project", "$/ItemsRenBad", "File", "a.txt", "Name", "A.txt").Number);
				Assert.Contains("A.txt", Files(c, "$/ItemsRenBad"));
			}
		}

		[Fact]
		public void MovedProjectAndFileAppearUnderTheTargetOnly()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvSrc").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvSrc/Child").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvDst").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/ItemsMvSrc", "m.txt", Text("m")).Number);

				// Message 129 moves a project. MoveTo-Project names the new parent, and the
				// reply's Project header gives the moved path: parent plus "/" plus the old name,
				// "$/ItemsMvDst/Child".
				TestClient.Reply moved = c.Request(129, "Project", "$/ItemsMvSrc/Child", "MoveTo-Project", "$/ItemsMvDst");
				Assert.Equal(300, moved.Number);
				Assert.Equal("$/ItemsMvDst/Child", moved["Project"]);
				Assert.DoesNotContain("Child", Projects(c, "$/ItemsMvSrc"));
				Assert.Equal(300, c.Request(134, "Project", "$/ItemsMvDst/Child").Number);

				// Message 130 moves a file the same way. Here the target is the project that was
				// just moved, so it is reached by its new path.
				Assert.Equal(300, c.Request(130, "Project", "$/ItemsMvSrc", "File", "m.txt", "MoveTo-Project", "$/ItemsMvDst/Child").Number);
				Assert.DoesNotContain("m.txt", Files(c, "$/ItemsMvSrc"));
				Assert.Contains("m.txt", Files(c, "$/ItemsMvDst/Child"));
			}
		}

		[Fact]
		public void MoveRefusesItsOwnSubtreeTakenNamesAndMissingTargets()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvBad").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvBad/In").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvBad/Other").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsMvBad/Other/In").Number);

				// Moving $/ItemsMvBad into its own child $/ItemsMvBad/In is refused with 400.
				Assert.Equal(400, c.Request(129, "Project", "$/ItemsMvBad", "MoveTo-Project", "$/ItemsMvBad/In").Number);
				// $/ItemsMvBad/Other already has a child named "In", so moving another "In" there
				// gets 409.
				Assert.Equal(409, c.Request(129, "Project", "$/ItemsMvBad/In", "MoveTo-Project", "$/ItemsMvBad/Other").Number);
				// A target project that does not exist gets 401, and a move without MoveTo-Project
				// gets 404.
				Assert.Equal(401, c.Request(129, "Project", "$/ItemsMvBad/In", "MoveTo-Project", "$/ItemsMvNone").Number);
				Assert.Equal(404, c.Request(129, "Project", "$/ItemsMvBad/In").Number);
				Assert.Equal(401, c.Request(130, "Project", "$/ItemsMvBad", "File", "none.txt", "MoveTo-Project", "$/ItemsMvBad/In").Number);
			}
		}

		[Fact]
		public void DeployWritesWebProjectFilesIntoDeployDirectory()
		{
			using (TestClient c = _fx.Login())
			{
				// The reply is not checked because an earlier test may already have created $/Web,
				// and a second create would answer 409.
				c.Request(103, "Project", "$/Web");
				Assert.Equal(303, c.Request(103, "Project", "$/Web/ItemsSite").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Web/ItemsSite/img").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/ItemsSite", "index.htm", Text("<html>5</html>")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/ItemsSite/img", "logo.txt", Text("logo")).Number);

				// The fixture's prp maps $/Web to <Root>/deploy, so a project one level below
				// $/Web lands in a folder of the same name there. Deeper projects become nested
				// folders, such as img.
				string site = Path.Combine(_fx.Root, "deploy", "ItemsSite");
				// Deploying $/Web itself writes the whole tree below it. The reply's
				// Deploy-Directory header names the folder that the prp mapped $/Web to.
				TestClient.Reply reply = c.Request(120, "Project", "$/Web");
				Assert.Equal(300, reply.Number);
				Assert.Equal(Path.Combine(_fx.Root, "deploy"), reply["Deploy-Directory"]);
				Assert.Equal("<html>5</html>", File.ReadAllText(Path.Combine(site, "index.htm")));
				Assert.Equal("logo", File.ReadAllText(Path.Combine(site, "img", "logo.txt")));
			}
		}

		[Fact]
		public void DeployOfAFileOrSubprojectGoesToTheMatchingSubfolder()
		{
			using (TestClient c = _fx.Login())
			{
				c.Request(103, "Project", "$/Web");
				Assert.Equal(303, c.Request(103, "Project", "$/Web/ItemsPart").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Web/ItemsPart/deep").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/ItemsPart", "one.htm", Text("one")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/ItemsPart", "two.htm", Text("two")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/ItemsPart/deep", "d.htm", Text("d")).Number);
				string part = Path.Combine(_fx.Root, "deploy", "ItemsPart");

				// Deploying a single file writes only that file, and two.htm from the same project
				// stays absent.
				Assert.Equal(300, c.Request(120, "Project", "$/Web/ItemsPart", "File", "one.htm").Number);
				Assert.Equal("one", File.ReadAllText(Path.Combine(part, "one.htm")));
				Assert.False(File.Exists(Path.Combine(part, "two.htm")));

				// With "Recursive: no" (and a trailing slash on the project path) the project's
				// own files are written but no folder is created for the subproject deep.
				Assert.Equal(300, c.Request(120, "Project", "$/Web/ItemsPart/", "Recursive", "no").Number);
				Assert.Equal("two", File.ReadAllText(Path.Combine(part, "two.htm")));
				Assert.False(Directory.Exists(Path.Combine(part, "deep")));

				// Deploying the subproject by itself still places its files under the matching
				// nested folder, part/deep.
				Assert.Equal(300, c.Request(120, "Project", "$/Web/ItemsPart/deep").Number);
				Assert.Equal("d", File.ReadAllText(Path.Combine(part, "deep", "d.htm")));
			}
		}

		[Fact]
		public void DeployRefusesProjectsOutsideWebProjectsAndMissingItems()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/ItemsNotWeb").Number);
				// A project outside $/Web cannot be deployed and gets 400.
				Assert.Equal(400, c.Request(120, "Project", "$/ItemsNotWeb").Number);
				// $/WebItems starts with the same characters as $/Web but is a different project,
				// and it is refused with 400 as well.
				Assert.Equal(400, c.Request(120, "Project", "$/WebItems").Number);
				c.Request(103, "Project", "$/Web");
				// A file that does not exist under the web project gets 401, the usual code for a
				// missing item.
				Assert.Equal(401, c.Request(120, "Project", "$/Web", "File", "items-none.htm").Number);
			}
		}

		[Fact]
		public void DeleteOfMissingItemRootOrWithoutProject()
		{
			using (TestClient c = _fx.Login())
			{
				// Deleting a missing project or a missing file gets 401. Deleting the root "$/"
				// gets 400, and a request with no Project header gets 404.
				Assert.Equal(401, c.Request(113, "Project", "$/ItemsMissing").Number);
				Assert.Equal(401, c.Request(113, "Project", "$/", "File", "items-missing.txt").Number);
				Assert.Equal(400, c.Request(113, "Project", "$/").Number);
				Assert.Equal(404, c.Request(113, "File", "x.txt").Number);
				// Purge and recover of a project that never existed also answer 401.
				Assert.Equal(401, c.Request(128, "Project", "$/ItemsMissing").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/ItemsMissing").Number);
			}
		}
	}
}
