// STAND-IN: this is NOT Microsoft's Visual SourceSafe automation type library (ssapi.dll).
// The database, user, check-out and version objects of the stand-in (managed objects, not COM).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

#if VSS2005
namespace SourceSafe2005TypeLib
#else
namespace SourceSafe6TypeLib
#endif
{
    /// <summary>
    /// A session on one database (the folder of a srcsafe.ini). Several instances, on several
    /// threads, may use the same database: every call locks the folder's shared Store.
    /// </summary>
    public class VSSDatabaseClass : VSSDatabase, IVSSDatabase
    {
        internal Store Store;
        internal string User;
        internal bool MultipleCheckouts;
        internal bool ProjectSecurity;
        internal readonly Dictionary<int, string> LocalSpecs = new Dictionary<int, string>();
        private string _ini = "";
        private string _name = "";
        private string _current = "$/";

        public void Open(string SrcSafeIni, string Username, string Password)
        {
            string ini = SrcSafeIni ?? "";
            try
            {
                if (ini.Length > 0 && Directory.Exists(ini)) ini = Path.Combine(ini, "srcsafe.ini");
                if (ini.Length == 0 || !File.Exists(ini))
                    throw Hr.Err(Hr.BadIni, "The SourceSafe database path " + SrcSafeIni + " does not exist.");
                ini = Path.GetFullPath(ini);
            }
            catch (System.Runtime.InteropServices.COMException) { throw; }
            catch (Exception e) { throw Hr.Err(Hr.BadIni, "The SourceSafe database path " + SrcSafeIni + " cannot be used: " + e.Message); }

            Dictionary<string, string> settings;
            try { settings = Ini.Read(ini); }
            catch (Exception e) { throw Hr.Err(Hr.BadIni, "The srcsafe.ini file " + ini + " cannot be read: " + e.Message); }

            string folder = Path.GetDirectoryName(ini);
            Store store = Store.For(folder);
            string userName = string.IsNullOrEmpty(Username) ? Environment.UserName : Username;
            UserRec user;
            lock (store.Sync)
            {
                user = UserFile.Find(UserFile.Read(store.UsersPath), userName);
                if (user == null) throw Hr.Err(Hr.NoSuchUser, "User \"" + userName + "\" not found");
                if (!string.Equals(user.Password, Password ?? "", StringComparison.Ordinal))
                    throw Hr.Err(Hr.BadPassword, "Invalid password");
                store.Refresh();
            }

            string v;
            MultipleCheckouts = settings.TryGetValue("Multiple_Checkouts", out v) && v.Equals("yes", StringComparison.OrdinalIgnoreCase);
            ProjectSecurity = settings.TryGetValue("Project_Security_Enabled", out v) && v.Equals("yes", StringComparison.OrdinalIgnoreCase);
            _name = settings.TryGetValue("Database_Name", out v) && v.Length > 0 ? v : Path.GetFileName(folder);
            _ini = ini;
            User = user.Name;
            Store = store;
            _current = "$/";
        }

#if VSS2005
        /// <summary>Ends the session; the object may be opened again.</summary>
        public void Close()
        {
            Store = null;
            User = null;
            lock (LocalSpecs) LocalSpecs.Clear();
        }
#endif

        internal Store OpenStore
        {
            get
            {
                if (Store == null) throw Hr.Err(Hr.Fail, "The SourceSafe database is not open.");
                return Store;
            }
        }

        public string SrcSafeIni { get { return _ini; } }
        public string DatabaseName { get { return _name; } }
        public string Username { get { return User ?? ""; } }

        public string CurrentProject
        {
            get { return _current; }
            set
            {
                Store s = OpenStore;
                lock (s.Sync)
                {
                    s.Refresh();
                    NodeRec n = s.Resolve(value, false);
                    if (!n.IsProject) throw Hr.Err(Hr.NotFound, "'" + value + "' is not an existing project");
                    _current = s.SpecOf(n);
                }
            }
        }

        public VSSItem get_VSSItem(string Spec, bool Deleted)
        {
            Store s = OpenStore;
            string spec = Spec ?? "";
            if (!spec.TrimStart().StartsWith("$"))
                spec = _current.TrimEnd('/') + "/" + spec;
            lock (s.Sync)
            {
                s.Refresh();
                NodeRec n = s.Resolve(spec, Deleted);
                return new VSSItemObject(this, n.Id, 0, 0);
            }
        }

        public IVSSUser get_User(string Name)
        {
            Store s = OpenStore;
            lock (s.Sync)
            {
                UserRec u = UserFile.Find(UserFile.Read(s.UsersPath), Name ?? "");
                if (u == null) throw Hr.Err(Hr.NoSuchUser, "User \"" + Name + "\" not found");
                return new VSSUserObject(this, u.Name);
            }
        }

        public bool ProjectRightsEnabled { get { OpenStore.ToString(); return ProjectSecurity; } }

        /// <summary>All rights (15) unless project security is on; then read, check in/out, add/rename/delete (7).</summary>
        public int DefaultProjectRights { get { OpenStore.ToString(); return ProjectSecurity ? 7 : 15; } }
    }

    internal sealed class VSSUserObject : IVSSUser
    {
        private readonly VSSDatabaseClass _db;
        private readonly string _name;

        public VSSUserObject(VSSDatabaseClass db, string name) { _db = db; _name = name; }

        public string Name { get { return _name; } }

        public string Password
        {
            set
            {
                Store s = _db.OpenStore;
                lock (s.Sync) UserFile.SetPassword(s.UsersPath, _name, value);
            }
        }

        public int get_ProjectRights(string Project)
        {
            Store s = _db.OpenStore;
            lock (s.Sync)
            {
                s.Refresh();
                s.Resolve(string.IsNullOrEmpty(Project) ? "$/" : Project, false);
                if (!_db.ProjectSecurity || string.Equals(_name, "Admin", StringComparison.OrdinalIgnoreCase)) return 15;
                UserRec u = UserFile.Find(UserFile.Read(s.UsersPath), _name);
                if (u == null) throw Hr.Err(Hr.NoSuchUser, "User \"" + _name + "\" not found");
                return u.Rights >= 0 ? u.Rights : _db.DefaultProjectRights;
            }
        }
    }

    internal sealed class VSSCheckoutObject : IVSSCheckout
    {
        private readonly CoRec _c;
        public VSSCheckoutObject(CoRec c)
        {
            _c = new CoRec { User = c.User, Ticks = c.Ticks, Project = c.Project, Comment = c.Comment, Local = c.Local, Machine = c.Machine, Version = c.Version };
        }
        public string Username { get { return _c.User; } }
        public DateTime Date { get { return new DateTime(_c.Ticks); } }
        public string LocalSpec { get { return _c.Local; } }
        public string Machine { get { return _c.Machine; } }
        public string Project { get { return _c.Project; } }
        public string Comment { get { return _c.Comment; } }
        public int VersionNumber { get { return _c.Version; } }
    }

    internal sealed class VSSCheckoutsObject : IVSSCheckouts
    {
        private readonly List<IVSSCheckout> _list;
        public VSSCheckoutsObject(List<IVSSCheckout> list) { _list = list; }
        public int Count { get { return _list.Count; } }
        public IVSSCheckout this[object sItem]
        {
            get
            {
                string name = sItem as string;
                int i;
                if (name != null && !int.TryParse(name, out i))
                {
                    foreach (IVSSCheckout c in _list)
                        if (string.Equals(c.Username, name, StringComparison.OrdinalIgnoreCase)) return c;
                    throw Hr.Err(Hr.NotFound, "No check-out by " + name);
                }
                i = Convert.ToInt32(sItem);
                if (i < 1 || i > _list.Count) throw new ArgumentOutOfRangeException("sItem", "Check-out index is 1-based: " + i);
                return _list[i - 1];
            }
        }
        public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
    }

    internal sealed class VSSItemsObject : IVSSItems
    {
        private readonly List<VSSItem> _list;
        public VSSItemsObject(List<VSSItem> list) { _list = list; }
        public int Count { get { return _list.Count; } }
        public VSSItem this[object sItem]
        {
            get
            {
                string name = sItem as string;
                int i;
                if (name != null && !int.TryParse(name, out i))
                {
                    foreach (VSSItem it in _list)
                        if (string.Equals(it.Name, name, StringComparison.OrdinalIgnoreCase)) return it;
                    throw Hr.Err(Hr.NotFound, "'" + name + "' is not an existing filename or project");
                }
                i = Convert.ToInt32(sItem);
                if (i < 1 || i > _list.Count) throw new ArgumentOutOfRangeException("sItem", "Item index is 1-based: " + i);
                return _list[i - 1];
            }
        }
        public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
    }

    internal sealed class VSSVersionObject : VSSVersion, IVSSVersion
    {
        private readonly VSSDatabaseClass _db;
        private readonly int _node;
        private readonly VerRec _v;
        private readonly string _action;

        public VSSVersionObject(VSSDatabaseClass db, int node, VerRec v, string action)
        {
            _db = db;
            _node = node;
            _v = v.Clone();
            _action = action;
        }

        public string Username { get { return _v.User; } }
        public int VersionNumber { get { return _v.Num; } }
        public string Action { get { return _action; } }
        public DateTime Date { get { return new DateTime(_v.Ticks); } }
        public string Comment { get { return _v.Comment; } }
        public string Label { get { return _v.Label; } }
        public string LabelComment { get { return _v.LabelComment; } }
        /// <summary>The item at this version (its Spec ends with ";version").</summary>
        public VSSItem VSSItem { get { return new VSSItemObject(_db, _node, _v.Num, _v.Seq); } }
    }

    internal sealed class VSSVersionsObject : IVSSVersions
    {
        private readonly List<IVSSVersion> _list;
        public VSSVersionsObject(List<IVSSVersion> list) { _list = list; }
        public int Count { get { return _list.Count; } }
        public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
    }
}
