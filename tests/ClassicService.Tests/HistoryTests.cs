/*
 * Tests history for files (108) and projects (117), labels (109), search (122), properties (126,
 * 133) and pinning (118, 119) through the server, plus a few direct calls on the VSS6Database,
 * VSS2005Database and VSS6FinEnumDatabase wrappers. List replies are split into fixed-size entries
 * by Entries. The entry size depends on the request and its headers: 7 lines for file history with
 * Send Label Comment, 6 without it, and 7 or 8 for project history. NewProject uses each file's
 * own name plus CRLF as its first content, so version 1 of "a.txt" is 7 bytes, as the properties
 * test expects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ClassicService.Tests
{
	[Collection("server")]
	public class HistoryTests
	{
		private readonly ServerFixture _fx;

		public HistoryTests(ServerFixture fx)
		{
			_fx = fx;
		}

		private TestClient NewProject(string project, params string[] files)
		{
			TestClient c = _fx.Login();
			Assert.Equal(303, c.Request(103, "Project", project).Number);
			foreach (string file in files)
			{
				// Each file's first content is its name followed by CRLF, for example "b.txt\r\n".
				Assert.Equal(303, SessionTests.AddFile(c, project, file, Encoding.ASCII.GetBytes(file + "\r\n")).Number);
			}
			return c;
		}

		/// <summary>
		/// Checks the file out and checks it in with the given text and log, expecting 304 and then
		/// 301.
		/// </summary>
		private static void CheckIn(TestClient c, string project, string file, string text, string log)
		{
			Assert.Equal(304, c.Request(106, "Project", project, "File", file).Number);
			Assert.Equal(301, c.Request(110, Encoding.ASCII.GetBytes(text), "Project", project, "File", file, "Log", log).Number);
		}

		/// <summary>The body's entries of n lines each (the last line of a body is empty).</summary>
		private static List<string[]> Entries(TestClient.Reply reply, int n)
		{
			string[] lines = reply.Lines;
			// Excluding the trailing empty line, the line count must be a multiple of n. For
			// example, 13 lines with n = 6 give 2 entries, and a body holding only the empty last
			// line gives none. A reply with no lines at all fails, because -1 % n is -1.
			Assert.Equal(0, (lines.Length - 1) % n);
			return Enumerable.Range(0, (lines.Length - 1) / n).Select(i => lines.Skip(i * n).Take(n).ToArray()).ToList();
		}

		private static TestClient.Reply History(TestClient c, string project, string file, params string[] more)
		{
			return c.Request(108, new[] { "Project", project, "File", file }.Concat(more).ToArray());
		}

		[Fact]
		public void FileHistoryListsVersionsAndLabelAndFiltersThem()
		{
			using (TestClient c = NewProject("$/HFile", "a.txt", "b.txt"))
			{
				// The history then has four entries: 1 the add, 2 the check-in "second", 3 the
				// label Beta (with an empty log) and 4 the check-in "third". They are listed
				// newest first. In each entry, field 4 is the log, field 5 the label and field 6
				// the label comment.
				CheckIn(c, "$/HFile", "a.txt", "two\r\n", "second");
				Assert.Equal(300, c.Request(109, "Project", "$/HFile", "File", "a.txt", "Label", "Beta", "Log", "first beta").Number);
				// The pause of over a second gives version 4 a date different from the label's,
				// which the NotEqual assertion below checks; From-Date and To-Date are then split
				// at that date.
				Thread.Sleep(1100);
				CheckIn(c, "$/HFile", "a.txt", "three\r\n", "third");

				TestClient.Reply all = History(c, "$/HFile", "a.txt", "Send Label Comment", "yes");
				Assert.Equal(204, all.Number);
				List<string[]> e = Entries(all, 7);
				Assert.Equal(new[] { "4", "3", "2", "1" }, e.Select(x => x[0]));
				Assert.All(e, x => Assert.Equal("Admin", x[1]));
				Assert.Equal(new[] { "third", "", "second" }, e.Take(3).Select(x => x[4]));
				Assert.Equal(new[] { "Beta", "first beta" }, e[1].Skip(5));
				Assert.Equal("", e[0][5]);

				string lastDate = e[0][2];
				Assert.NotEqual(lastDate, e[1][2]);
				Assert.Equal(new[] { "4" }, Entries(History(c, "$/HFile", "a.txt", "From-Date", lastDate), 6).Select(x => x[0]));
				long before = long.Parse(lastDate) - 1;
				// One less than version 4's date, as a To-Date, keeps versions 3, 2 and 1.
				Assert.Equal(new[] { "3", "2", "1" }, Entries(History(c, "$/HFile", "a.txt", "To-Date", before.ToString()), 6).Select(x => x[0]));
				// From-Label includes the label's own entry and everything after it. An unknown
				// label gives 427.
				Assert.Equal(new[] { "4", "3" }, Entries(History(c, "$/HFile", "a.txt", "From-Label", "Beta"), 6).Select(x => x[0]));
				Assert.Equal(427, History(c, "$/HFile", "a.txt", "From-Label", "Gamma").Number);
			}
			// Sessions that send history requests without waiting for the replies all get them.
			Parallel.For(0, 20, i =>
			{
				using (TestClient s = _fx.Login())
				{
					for (int round = 0; round < 50; round++)
					{
						// Each of the 20 sessions sends 50 rounds of four requests without
						// reading, 200 in all, and then reads 200 replies.
						s.Send(108, null, "Project", "$/HFile", "File", "a.txt");
						s.Send(108, null, "Project", "$/HFile", "File", "b.txt");
						s.Send(123, null);
						s.Send(123, null);
					}
					for (int n = 0; n < 200; n++) s.Read();
				}
			});
		}

		[Fact]
		public void HistoryLabelRangesErrorsAndFilters()
		{
			using (TestClient c = NewProject("$/HRange", "a.txt"))
			{
				Assert.Equal(300, c.Request(109, "Project", "$/HRange", "File", "a.txt", "Label", "L1").Number);
				CheckIn(c, "$/HRange", "a.txt", "two\r\n", "second");
				Assert.Equal(300, c.Request(109, "Project", "$/HRange", "File", "a.txt", "Label", "L2").Number);

				// The versions are 1 add, 2 label L1, 3 check-in and 4 label L2. The range L1 to
				// L2 therefore gives 4, 3, 2, and To-Label L1 gives 2, 1.
				Assert.Equal(new[] { "4", "3", "2" }, Entries(History(c, "$/HRange", "a.txt", "From-Label", "L1", "To-Label", "L2"), 6).Select(x => x[0]));
				Assert.Equal(new[] { "2", "1" }, Entries(History(c, "$/HRange", "a.txt", "To-Label", "L1"), 6).Select(x => x[0]));
				// An unknown To-Label gives 428, two unknown labels give 429, and labels in
				// reverse order give 430.
				Assert.Equal(428, History(c, "$/HRange", "a.txt", "To-Label", "none").Number);
				Assert.Equal(429, History(c, "$/HRange", "a.txt", "From-Label", "x", "To-Label", "y").Number);
				Assert.Equal(430, History(c, "$/HRange", "a.txt", "From-Label", "L2", "To-Label", "L1").Number);

				// "Label" "yes" lists only label entries, with the label name in field 5.
				Assert.Equal(new[] { "L2", "L1" }, Entries(History(c, "$/HRange", "a.txt", "Label", "yes"), 6).Select(x => x[5]));
				Assert.Empty(Entries(History(c, "$/HRange", "a.txt", "Username", "Bob"), 6));
				// Username "admin" matches all four entries, so the user filter ignores case.
				Assert.Equal(4, Entries(History(c, "$/HRange", "a.txt", "Username", "admin"), 6).Count);
				Assert.Equal(401, History(c, "$/HRange", "none.txt").Number);
				Assert.Equal(404, c.Request(108, "Project", "$/HRange").Number);
			}
			// The wrappers' own user filter also holds for a labelled version inside a range open at its 'From' end.
			foreach (IVSStoSOSDatabase db in new IVSStoSOSDatabase[] { new VSS6Database(), new VSS2005Database() })
			{
				using (db)
				{
					db.Open(_fx.Database, "Admin", "");
					using (IVSStoSOSItem item = db.GetCurrentVSSItem("$/HRange/a.txt"))
					{
						// Both wrappers must return no versions when the user filter names someone
						// who made none of them.
						Assert.Empty(item.GetVersions(db, 0, 0, null, "L2", "Nobody", ""));
					}
				}
			}
		}

		/// <summary>
		/// MoveNext always throws, so the first step of the enumeration fails.
		/// </summary>
		private class FailingEnumerator : IEnumerator
		{
			public object Current { get { return null; } }
			public bool MoveNext() { throw new InvalidOperationException("enumerator failed"); }
			public void Reset() { }
		}

		[Fact]
		public void EnumerationCompletionFreesThePathOfAFailedEnumerator()
		{
			VSS6FinEnumDatabase db = new VSS6FinEnumDatabase();
			try
			{
				db.RegEnumerator("$/HEnum/a.txt", new FailingEnumerator());
				db.CleanupAfterProcessingMessage();
				Stopwatch watch = Stopwatch.StartNew();
				// A second enumerator is registered for the same path after
				// CleanupAfterProcessingMessage, and the registration must return within 30
				// seconds.
				db.RegEnumerator("$/HEnum/a.txt", new ArrayList().GetEnumerator());
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
			}
			finally
			{
				db.Close();
			}
		}

		[Fact]
		public void ProjectHistoryListsItsFilesChanges()
		{
			using (TestClient c = NewProject("$/HProj", "a.txt"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/HProj/Sub").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/HProj/Sub", "s.txt", Encoding.ASCII.GetBytes("s\r\n")).Number);
				CheckIn(c, "$/HProj", "a.txt", "two\r\n", "changed a");

				// Each project history entry has 7 lines: the item path, version, user, a date
				// field, the action (such as "Added a.txt" on the project) and the comment. The
				// first entry is the newest change.
				TestClient.Reply all = c.Request(117, "Project", "$/HProj", "Recursive", "yes");
				Assert.Equal(206, all.Number);
				List<string[]> e = Entries(all, 7);
				Assert.Equal(new[] { "$/HProj/a.txt", "2", "Admin" }, e[0].Take(3));
				Assert.Equal("changed a", e[0][5]);
				Assert.Contains(e, x => x[0] == "$/HProj/Sub/s.txt" && x[1] == "1");
				Assert.Contains(e, x => x[0] == "$/HProj" && x[4] == "Added a.txt");

				// Ignore-Files leaves out every file entry. Without Recursive, nothing from
				// $/HProj/Sub appears.
				Assert.DoesNotContain(Entries(c.Request(117, "Project", "$/HProj", "Recursive", "yes", "Ignore-Files", "yes"), 7),
					x => x[0].EndsWith(".txt"));
				List<string[]> flat = Entries(c.Request(117, "Project", "$/HProj"), 7);
				Assert.DoesNotContain(flat, x => x[0].StartsWith("$/HProj/Sub"));
				Assert.Contains(flat, x => x[0] == "$/HProj/a.txt" && x[1] == "2");
				Assert.Equal(401, c.Request(117, "Project", "$/HNone").Number);
			}
		}

		[Fact]
		public void LabelsFilesAndProjectsAndRefusesInvalidLabels()
		{
			using (TestClient c = NewProject("$/HLabel", "a.txt"))
			{
				Assert.Equal(300, c.Request(109, "Project", "$/HLabel", "Label", "Release 1", "Log", "ship it").Number);
				// Send Label Comment makes each entry 8 lines, and the last two are the label and
				// its comment.
				List<string[]> e = Entries(c.Request(117, "Project", "$/HLabel", "Send Label Comment", "yes"), 8);
				Assert.Equal(new[] { "Release 1", "ship it" }, e[0].Skip(6));

				// An empty label, a leading space, an all-digit label and a 32-character label are
				// all refused with 405.
				foreach (string bad in new[] { "", " padded", "123", new string('x', 32) })
				{
					Assert.Equal(405, c.Request(109, "Project", "$/HLabel", "File", "a.txt", "Label", bad).Number);
				}
				// A missing Label header gives 404, and a file that does not exist gives 401.
				Assert.Equal(404, c.Request(109, "Project", "$/HLabel", "File", "a.txt").Number);
				Assert.Equal(401, c.Request(109, "Project", "$/HLabel", "File", "none.txt", "Label", "ok").Number);
			}
		}

		[Fact]
		public void SearchFindsFilesByWildcardAndRegex()
		{
			using (TestClient c = NewProject("$/HSearch", "main.cs", "util.cs", "readme.txt"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/HSearch/Lib").Number);
				Assert.Equal(303, SessionTests.AddFile(c, "$/HSearch/Lib", "lib.cs", Encoding.ASCII.GetBytes("x")).Number);

				// The wildcard "*.CS" matches the ".cs" files, so matching ignores case. Each
				// entry is the project followed by the file name.
				TestClient.Reply top = c.Request(122, "Project", "$/HSearch", "Wildcard", "*.CS");
				Assert.Equal(207, top.Number);
				Assert.Equal(new[] { "main.cs", "util.cs" }, Entries(top, 2).Select(x => x[1]));
				Assert.Equal(new[] { "$/HSearch/main.cs", "$/HSearch/util.cs", "$/HSearch/Lib/lib.cs" },
					Entries(c.Request(122, "Project", "$/HSearch", "Wildcard", "*.cs", "Recursive", "yes"), 2).Select(x => x[0].TrimEnd('/') + "/" + x[1]).OrderBy(x => x.Length).ThenBy(x => x));
				Assert.Equal(new[] { "main.cs", "readme.txt" },
					Entries(c.Request(122, "Project", "$/HSearch", "Wildcard", "^(ma|re)", "Use-RegEx", "yes"), 2).Select(x => x[1]));
				// An invalid regular expression gives 426, and a missing Wildcard header gives
				// 404.
				Assert.Equal(426, c.Request(122, "Project", "$/HSearch", "Wildcard", "(unclosed", "Use-RegEx", "yes").Number);
				Assert.Equal(404, c.Request(122, "Project", "$/HSearch").Number);
			}
		}

		[Fact]
		public void StatusSearchFindsCheckedOutFiles()
		{
			using (TestClient c = NewProject("$/HStatus", "a.txt", "b.txt"))
			using (TestClient bob = _fx.Login("Bob", "bob"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/HStatus2").Number);
				Assert.Equal(203, c.Request(116, "Project", "$/HStatus", "File", "b.txt", "Share-Project", "$/HStatus2").Number);
				Assert.Equal(304, bob.Request(106, "Project", "$/HStatus", "File", "b.txt").Number);

				TestClient.Reply found = c.Request(122, "Project", "$/HStatus", "Status Search", "yes");
				Assert.Equal(207, found.Number);
				// Each status entry is the project, the file and the user who checked it out.
				Assert.Equal(new[] { new[] { "$/HStatus", "b.txt", "Bob" } }, Entries(found, 3));
				// The shared b.txt also shows in $/HStatus2. With Search Match Checkout Projects
				// it does not, because the check-out was made in $/HStatus.
				Assert.Single(Entries(c.Request(122, "Project", "$/HStatus2", "Status Search", "yes"), 3));
				Assert.Empty(Entries(c.Request(122, "Project", "$/HStatus2", "Status Search", "yes", "Search Match Checkout Projects", "yes"), 3));
				Assert.Empty(Entries(c.Request(122, "Project", "$/HStatus", "Status Search", "yes", "Wildcard", "a*"), 3));
				Assert.Equal(302, bob.Request(107, "Project", "$/HStatus", "File", "b.txt").Number);
			}
		}

		[Fact]
		public void PropertiesReportProjectCountsAndFileSizeAndEncoding()
		{
			using (TestClient c = NewProject("$/HProps", "a.txt", "b.txt"))
			{
				Assert.Equal(303, c.Request(103, "Project", "$/HProps/Sub").Number);
				TestClient.Reply project = c.Request(126, "Project", "$/HProps");
				Assert.Equal(208, project.Number);
				// Type is "0" for a project and "1" for a file. Num-Projects counts the one
				// subproject, Sub.
				Assert.Equal("0", project["Type"]);
				Assert.Equal("2", project["Num-Files"]);
				Assert.Equal("1", project["Num-Projects"]);
				Assert.Equal("0", project["Num-Deleted-Files"]);
				Assert.Equal("0", project["Num-Deleted-Projects"]);

				TestClient.Reply file = c.Request(126, "Project", "$/HProps", "File", "a.txt");
				Assert.Equal("1", file["Type"]);
				// The size is 7 because the content is "a.txt\r\n".
				Assert.Equal("7", file["Size"]);
				Assert.Equal("0", file["Num-Checkouts"]);
				Assert.Equal("2", file["File-Encoding-Type"]);

				// Request 133 sets the encoding type. A value of 9 is refused with 400, and a
				// missing File-Encoding-Type header gives 404.
				Assert.Equal(300, c.Request(133, "Project", "$/HProps", "File", "a.txt", "File-Encoding-Type", "1").Number);
				Assert.Equal("1", c.Request(126, "Project", "$/HProps", "File", "a.txt")["File-Encoding-Type"]);
				Assert.Equal(400, c.Request(133, "Project", "$/HProps", "File", "a.txt", "File-Encoding-Type", "9").Number);
				Assert.Equal(404, c.Request(133, "Project", "$/HProps", "File", "a.txt").Number);
				Assert.Equal(401, c.Request(126, "Project", "$/HProps", "File", "none.txt").Number);
			}
		}

		[Fact]
		public void PinShowsInFileListAndUnpinClearsIt()
		{
			using (TestClient c = NewProject("$/HPin", "a.txt"))
			{
				CheckIn(c, "$/HPin", "a.txt", "two\r\n", "second");
				Func<string> pin = () => c.Request(102, "Project", "$/HPin", "Send-Pin-Status", "yes").Lines[2];
				Assert.Equal("-1", pin());

				Assert.Equal(300, c.Request(118, "Project", "$/HPin", "File", "a.txt", "Version", "1").Number);
				Assert.Equal("1", pin());
				// A pin that the project's history names under another path of the file's name counts too.
				using (VSS6Database db = new VSS6Database())
				{
					db.Open(_fx.Database, "Admin", "");
					using (IVSStoSOSItem item = db.GetCurrentVSSItem("$/HPin/a.txt"))
					{
						// The pin is named under another project and in upper case, yet IsPinned
						// still reports it.
						Assert.True(item.IsPinned(new HybridDictionary { { "$/ELSEWHERE/A.TXT", 1 } }));
					}
				}
				// A pinned file cannot be checked out (422), and pinning to version 9, which does
				// not exist, gives 406.
				Assert.Equal(422, c.Request(106, "Project", "$/HPin", "File", "a.txt").Number);
				Assert.Equal(406, c.Request(118, "Project", "$/HPin", "File", "a.txt", "Version", "9").Number);

				Assert.Equal(300, c.Request(119, "Project", "$/HPin", "File", "a.txt").Number);
				Assert.Equal("-1", pin());
				// A second unpin also answers 300, and the file can then be checked out again.
				Assert.Equal(300, c.Request(119, "Project", "$/HPin", "File", "a.txt").Number);
				Assert.Equal(304, c.Request(106, "Project", "$/HPin", "File", "a.txt").Number);
			}
		}
	}
}
