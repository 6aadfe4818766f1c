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
		private readonly ServerFixture _fx;

		public ItemTests(ServerFixture fx)
		{
			_fx = fx;
		}

		private static byte[] Text(string s)
		{
			return Encoding.ASCII.GetBytes(s);
		}

		private static string[] Files(TestClient c, string project)
		{
			TestClient.Reply list = c.Request(102, "Project", project);
			Assert.Equal(202, list.Number);
			return list.Lines;
		}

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
				Assert.Equal(303, c.Request(103, "Project", "$/Items5Del").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Del", "gone.txt", Text("kept\r\n")).Number);

				Assert.Equal(300, c.Request(113, "Project", "$/Items5Del", "File", "gone.txt").Number);
				Assert.DoesNotContain("gone.txt", Files(c, "$/Items5Del"));

				Assert.Equal(300, c.Request(127, "Project", "$/Items5Del", "File", "gone.txt").Number);
				string[] lines = Files(c, "$/Items5Del");
				int at = Array.IndexOf(lines, "gone.txt");
				Assert.True(at >= 0, string.Join("|", lines));
				Assert.Equal("1", lines[at + 1]);
				TestClient.Reply history = c.Request(108, "Project", "$/Items5Del", "File", "gone.txt");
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
				Assert.Equal(303, c.Request(103, "Project", "$/Items5Purge").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Purge", "p.txt", Text("p")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Purge", "q.txt", Text("q")).Number);

				// Purge takes only a deleted item.
				Assert.Equal(401, c.Request(128, "Project", "$/Items5Purge", "File", "p.txt").Number);
				Assert.Equal(300, c.Request(113, "Project", "$/Items5Purge", "File", "p.txt").Number);
				Assert.Equal(300, c.Request(128, "Project", "$/Items5Purge", "File", "p.txt").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/Items5Purge", "File", "p.txt").Number);

				Assert.Equal(300, c.Request(113, "Project", "$/Items5Purge", "File", "q.txt", "Permanent", "yes").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/Items5Purge", "File", "q.txt").Number);
				Assert.DoesNotContain("q.txt", Files(c, "$/Items5Purge"));
			}
		}

		[Fact]
		public void DeleteRecoverAndPurgeWholeProject()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5Tree").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Items5Tree/Sub").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Tree/Sub", "s.txt", Text("s")).Number);

				Assert.Equal(300, c.Request(113, "Project", "$/Items5Tree/Sub").Number);
				Assert.Equal(401, c.Request(134, "Project", "$/Items5Tree/Sub").Number);
				Assert.Equal(300, c.Request(127, "Project", "$/Items5Tree/Sub").Number);
				Assert.Contains("s.txt", Files(c, "$/Items5Tree/Sub"));

				Assert.Equal(300, c.Request(113, "Project", "$/Items5Tree/Sub/").Number);
				Assert.Equal(300, c.Request(128, "Project", "$/Items5Tree/Sub").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/Items5Tree/Sub").Number);
			}
		}

		[Fact]
		public void RecoverIsRefusedWhileALiveItemHasTheName()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5Twice").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Twice", "t.txt", Text("old")).Number);
				Assert.Equal(300, c.Request(113, "Project", "$/Items5Twice", "File", "t.txt").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Twice", "t.txt", Text("new")).Number);
				Assert.Equal(409, c.Request(127, "Project", "$/Items5Twice", "File", "t.txt").Number);
			}
		}

		[Fact]
		public void RenamedFileAndProjectAreFoundUnderTheNewNameOnly()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5Ren").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5Ren", "old.txt", Text("r")).Number);
				Assert.Equal(300, c.Request(114, "Project", "$/Items5Ren", "File", "old.txt", "Name", "new.txt").Number);
				string[] files = Files(c, "$/Items5Ren");
				Assert.Contains("new.txt", files);
				Assert.DoesNotContain("old.txt", files);

				TestClient.Reply renamed = c.Request(114, "Project", "$/Items5Ren", "Name", "Items5Renamed");
				Assert.Equal(300, renamed.Number);
				Assert.Equal("$/Items5Renamed", renamed["Project"]);
				Assert.Equal(401, c.Request(134, "Project", "$/Items5Ren").Number);
				Assert.Contains("new.txt", Files(c, "$/Items5Renamed"));
			}
		}

		[Fact]
		public void RenameRefusesTakenOrBadNamesAndNeedsName()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5RenBad").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5RenBad", "a.txt", Text("a")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5RenBad", "b.txt", Text("b")).Number);
				Assert.Equal(409, c.Request(114, "Project", "$/Items5RenBad", "File", "a.txt", "Name", "B.TXT").Number);
				Assert.Equal(400, c.Request(114, "Project", "$/Items5RenBad", "File", "a.txt", "Name", "x/y.txt").Number);
				Assert.Equal(404, c.Request(114, "Project", "$/Items5RenBad", "File", "a.txt").Number);
				Assert.Equal(300, c.Request(114, "Project", "$/Items5RenBad", "File", "a.txt", "Name", "A.txt").Number);
				Assert.Contains("A.txt", Files(c, "$/Items5RenBad"));
			}
		}

		[Fact]
		public void MovedProjectAndFileAppearUnderTheTargetOnly()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvSrc").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvSrc/Child").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvDst").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Items5MvSrc", "m.txt", Text("m")).Number);

				TestClient.Reply moved = c.Request(129, "Project", "$/Items5MvSrc/Child", "MoveTo-Project", "$/Items5MvDst");
				Assert.Equal(300, moved.Number);
				Assert.Equal("$/Items5MvDst/Child", moved["Project"]);
				Assert.DoesNotContain("Child", Projects(c, "$/Items5MvSrc"));
				Assert.Equal(300, c.Request(134, "Project", "$/Items5MvDst/Child").Number);

				Assert.Equal(300, c.Request(130, "Project", "$/Items5MvSrc", "File", "m.txt", "MoveTo-Project", "$/Items5MvDst/Child").Number);
				Assert.DoesNotContain("m.txt", Files(c, "$/Items5MvSrc"));
				Assert.Contains("m.txt", Files(c, "$/Items5MvDst/Child"));
			}
		}

		[Fact]
		public void MoveRefusesItsOwnSubtreeTakenNamesAndMissingTargets()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvBad").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvBad/In").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvBad/Other").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Items5MvBad/Other/In").Number);

				Assert.Equal(400, c.Request(129, "Project", "$/Items5MvBad", "MoveTo-Project", "$/Items5MvBad/In").Number);
				Assert.Equal(409, c.Request(129, "Project", "$/Items5MvBad/In", "MoveTo-Project", "$/Items5MvBad/Other").Number);
				Assert.Equal(401, c.Request(129, "Project", "$/Items5MvBad/In", "MoveTo-Project", "$/Items5MvNone").Number);
				Assert.Equal(404, c.Request(129, "Project", "$/Items5MvBad/In").Number);
				Assert.Equal(401, c.Request(130, "Project", "$/Items5MvBad", "File", "none.txt", "MoveTo-Project", "$/Items5MvBad/In").Number);
			}
		}

		[Fact]
		public void DeployWritesWebProjectFilesIntoDeployDirectory()
		{
			using (TestClient c = _fx.Login())
			{
				c.Request(103, "Project", "$/Web");
				Assert.Equal(303, c.Request(103, "Project", "$/Web/Items5Site").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Web/Items5Site/img").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/Items5Site", "index.htm", Text("<html>5</html>")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/Items5Site/img", "logo.txt", Text("logo")).Number);

				string site = Path.Combine(_fx.Root, "deploy", "Items5Site");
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
				Assert.Equal(303, c.Request(103, "Project", "$/Web/Items5Part").Number);
				Assert.Equal(303, c.Request(103, "Project", "$/Web/Items5Part/deep").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/Items5Part", "one.htm", Text("one")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/Items5Part", "two.htm", Text("two")).Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/Web/Items5Part/deep", "d.htm", Text("d")).Number);
				string part = Path.Combine(_fx.Root, "deploy", "Items5Part");

				Assert.Equal(300, c.Request(120, "Project", "$/Web/Items5Part", "File", "one.htm").Number);
				Assert.Equal("one", File.ReadAllText(Path.Combine(part, "one.htm")));
				Assert.False(File.Exists(Path.Combine(part, "two.htm")));

				Assert.Equal(300, c.Request(120, "Project", "$/Web/Items5Part/", "Recursive", "no").Number);
				Assert.Equal("two", File.ReadAllText(Path.Combine(part, "two.htm")));
				Assert.False(Directory.Exists(Path.Combine(part, "deep")));

				Assert.Equal(300, c.Request(120, "Project", "$/Web/Items5Part/deep").Number);
				Assert.Equal("d", File.ReadAllText(Path.Combine(part, "deep", "d.htm")));
			}
		}

		[Fact]
		public void DeployRefusesProjectsOutsideWebProjectsAndMissingItems()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(303, c.Request(103, "Project", "$/Items5NotWeb").Number);
				Assert.Equal(400, c.Request(120, "Project", "$/Items5NotWeb").Number);
				Assert.Equal(400, c.Request(120, "Project", "$/WebItems5").Number);
				c.Request(103, "Project", "$/Web");
				Assert.Equal(401, c.Request(120, "Project", "$/Web", "File", "items5-none.htm").Number);
			}
		}

		[Fact]
		public void DeleteOfMissingItemRootOrWithoutProject()
		{
			using (TestClient c = _fx.Login())
			{
				Assert.Equal(401, c.Request(113, "Project", "$/Items5Missing").Number);
				Assert.Equal(401, c.Request(113, "Project", "$/", "File", "items5-missing.txt").Number);
				Assert.Equal(400, c.Request(113, "Project", "$/").Number);
				Assert.Equal(404, c.Request(113, "File", "x.txt").Number);
				Assert.Equal(401, c.Request(128, "Project", "$/Items5Missing").Number);
				Assert.Equal(401, c.Request(127, "Project", "$/Items5Missing").Number);
			}
		}
	}
}
