// Stand-in for the bug-tracking web service: the data file of users, statuses and items that
// DragnetWebService (the stand-in ASMX service) reads and writes. See App_Data/dragnet-data.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Linq;
using ClassicService.DragnetService;

namespace DragnetWebServiceStub
{
	/// <summary>
	/// The data file: &lt;dragnet&gt; with &lt;statuses&gt;&lt;status id label/&gt;,
	/// &lt;users&gt;&lt;user id login password name email/&gt; and &lt;items&gt;&lt;item id status
	/// assignee reporter created modified&gt; holding &lt;subject&gt;, &lt;description&gt; and
	/// &lt;comment user posted&gt;text&lt;/comment&gt; elements. Each call reads the file anew;
	/// changes are written back at once.
	/// </summary>
	public class DragnetStore
	{
		public const string DataFileVariable = "DRAGNET_DATA_FILE";
		private const string DefaultDataFile = "App_Data/dragnet-data.xml";

		private static readonly object _lock = new object();

		public readonly string Path;
		private XDocument _doc;

		private DragnetStore(string path)
		{
			Path = path;
			_doc = XDocument.Load(path);
		}

		/// <summary>
		/// The data file's path: DRAGNET_DATA_FILE, else App_Data/dragnet-data.xml; a relative
		/// path is taken from the site's folder.
		/// </summary>
		public static string DataFilePath()
		{
			string path = Environment.GetEnvironmentVariable(DataFileVariable);
			if (String.IsNullOrEmpty(path))
				path = DefaultDataFile;
			if (!System.IO.Path.IsPathRooted(path))
			{
				string root = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
				path = System.IO.Path.Combine(root, path);
			}
			return System.IO.Path.GetFullPath(path);
		}

		/// <summary>
		/// Runs work on the data file under one lock (so concurrent requests do not lose updates).
		/// </summary>
		public static T Use<T>(Func<DragnetStore, T> work)
		{
			lock (_lock)
			{
				return work(new DragnetStore(DataFilePath()));
			}
		}

		public void Save()
		{
			string tmp = Path + ".tmp";
			_doc.Save(tmp);
			File.Copy(tmp, Path, true);
			File.Delete(tmp);
		}

		private XElement Section(string name)
		{
			XElement section = _doc.Root.Element(name);
			if (section == null)
			{
				section = new XElement(name);
				_doc.Root.Add(section);
			}
			return section;
		}

		private static int Int(XElement e, string name)
		{
			string value = (string)e.Attribute(name);
			int n;
			return (value != null && Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) ? n : 0;
		}

		private static DateTime Date(XElement e, string name)
		{
			string value = (string)e.Attribute(name);
			DateTime d;
			return (value != null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) ? d : DateTime.MinValue;
		}

		private static string Stamp(DateTime d)
		{
			return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
		}

		public MantisUser FindUser(string login, string password)
		{
			foreach (XElement u in Section("users").Elements("user"))
			{
				if (String.Equals((string)u.Attribute("login"), login, StringComparison.OrdinalIgnoreCase) &&
					String.Equals((string)u.Attribute("password") ?? "", password ?? "", StringComparison.Ordinal))
				{
					return ToUser(u);
				}
			}
			return null;
		}

		public MantisUser FindUser(int id)
		{
			XElement u = Section("users").Elements("user").FirstOrDefault(e => Int(e, "id") == id);
			return u == null ? null : ToUser(u);
		}

		private static MantisUser ToUser(XElement u)
		{
			MantisUser user = new MantisUser();
			user.ID = Int(u, "id");
			user.Login = (string)u.Attribute("login");
			user.Name = (string)u.Attribute("name");
			user.Email = (string)u.Attribute("email");
			user.Active = true;
			return user;
		}

		public MantisStatus[] Statuses()
		{
			List<MantisStatus> list = new List<MantisStatus>();
			foreach (XElement s in Section("statuses").Elements("status"))
			{
				MantisStatus status = new MantisStatus();
				status.ID = Int(s, "id");
				status.Label = (string)s.Attribute("label");
				status.Status = DbStatus.User;
				list.Add(status);
			}
			return list.ToArray();
		}

		private string StatusLabel(int id)
		{
			MantisStatus s = Statuses().FirstOrDefault(x => x.ID == id);
			return s == null ? null : s.Label;
		}

		/// <summary>
		/// The items assigned to the user, in id order.
		/// </summary>
		public MantisItemExpanded[] ItemsAssignedTo(int userId)
		{
			List<MantisItemExpanded> list = new List<MantisItemExpanded>();
			foreach (XElement e in Section("items").Elements("item").OrderBy(x => Int(x, "id")))
			{
				if (Int(e, "assignee") != userId)
					continue;
				list.Add(ToItem(e));
			}
			return list.ToArray();
		}

		private MantisItemExpanded ToItem(XElement e)
		{
			MantisItemExpanded item = new MantisItemExpanded();
			item.ID = Int(e, "id");
			item.Subject = (string)e.Element("subject");
			item.Description = (string)e.Element("description");
			item.StatusID = Int(e, "status");
			item.Status = StatusLabel(item.StatusID);
			item.AssigneeID = Int(e, "assignee");
			MantisUser assignee = FindUser(item.AssigneeID);
			item.Assignee = assignee == null ? null : assignee.Login;
			item.ReporterID = Int(e, "reporter");
			MantisUser reporter = FindUser(item.ReporterID);
			item.Reporter = reporter == null ? null : reporter.Login;
			item.Created = Date(e, "created");
			item.LastModified = Date(e, "modified");
			XElement last = e.Elements("comment").LastOrDefault();
			if (last != null)
			{
				item.LastCommented = Date(last, "posted");
				item.LastCommentedUser = (string)last.Attribute("user");
			}
			return item;
		}

		/// <summary>
		/// Attaches comment (when not null) and sets the status (when not 0) of an item.
		/// Returns null when done, else what is wrong.
		/// </summary>
		public string UpdateItem(int itemId, int statusId, MantisItemComment comment, MantisUser by)
		{
			XElement e = Section("items").Elements("item").FirstOrDefault(x => Int(x, "id") == itemId);
			if (e == null)
				return "No item with ID " + itemId;
			if (statusId != 0 && StatusLabel(statusId) == null)
				return "No status with ID " + statusId;
			DateTime now = DateTime.Now;
			if (comment != null)
			{
				string text = comment.Content ?? comment.Subject ?? "";
				e.Add(new XElement("comment",
					new XAttribute("user", by.Login),
					new XAttribute("posted", Stamp(now)),
					text));
			}
			if (statusId != 0)
				e.SetAttributeValue("status", statusId.ToString(CultureInfo.InvariantCulture));
			e.SetAttributeValue("modified", Stamp(now));
			Save();
			return null;
		}
	}
}
