// STAND-IN: this is NOT Microsoft's Visual SourceSafe automation type library (ssapi.dll).
// Storage of the stand-in database. A database is the folder holding srcsafe.ini:
//   users.txt                 optional, one user per line "name:password" (optional ":rights"
//                             third field, 0-15, used only when project security is enabled);
//                             Admin with an empty password is implied when not listed.
//   data/db.txt               all metadata (projects, file entries, histories, check-outs),
//                             one tab-separated record per line, rewritten whole on each change.
//   data/files/<id>/<n>       content of physical file <id>, revision n (one file per version
//                             that brought new content).
// All sessions of one process share one Store per folder and lock it for every call; the
// metadata is reloaded when db.txt changed on disk (another process).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

#if VSS2005
namespace SourceSafe2005TypeLib
#else
namespace SourceSafe6TypeLib
#endif
{
    internal static class Hr
    {
        public const int NotFound = unchecked((int)0x8004D68F);
        public const int BadVersion = unchecked((int)0x8004D689);
        public const int Exists = unchecked((int)0x8004D694);
        public const int NoSuchUser = unchecked((int)0x8004D6C2);
        public const int BadPassword = unchecked((int)0x8004D6C9);
        public const int NotCheckedOut = unchecked((int)0x8004D73C);
        public const int Pinned = unchecked((int)0x8004D757);
        public const int CheckedOutByYou = unchecked((int)0x8004D75A);
        public const int CheckedOutByOther = unchecked((int)0x8004D75B);
        public const int BadIni = unchecked((int)0x8004D822);
        public const int Fail = unchecked((int)0x80004005);

        public static COMException Err(int hr, string message)
        {
            return new COMException(message, hr);
        }
    }

    internal sealed class VerRec
    {
        public int Num;
        public long Seq;
        public long Ticks;
        public int Content;     // files: content revision holding this version's bytes
        public int Ref;         // projects: node the entry is about (0 none)
        public string User = "", Action = "", Comment = "", Label = "", LabelComment = "";
        public VerRec Clone() { return (VerRec)MemberwiseClone(); }
    }

    internal sealed class CoRec
    {
        public string User = "", Project = "", Comment = "", Local = "", Machine = "";
        public long Ticks;
        public int Version;
    }

    internal sealed class PhysRec
    {
        public int Id;
        public int Encoding;            // 0 ansi, 1 binary, 2 unicode, 3 unicode big endian, 4 utf-8
        public bool AutoDetect;
        public int NextContent = 1;
        public List<VerRec> Versions = new List<VerRec>();
        public List<CoRec> Checkouts = new List<CoRec>();
        public VerRec Last { get { return Versions[Versions.Count - 1]; } }
    }

    internal sealed class NodeRec
    {
        public int Id, Parent, Phys, Pin;
        public string Name = "";
        public bool IsProject, Deleted;
        public List<VerRec> History = new List<VerRec>();   // projects only
        public List<int> Kids = new List<int>();
    }

    internal sealed class Store
    {
        public const int RootId = 1;
        public const int EncAnsi = 0, EncBinary = 1, EncUnicode = 2, EncUnicodeBE = 3, EncUtf8 = 4;
        private static readonly Dictionary<string, Store> _all = new Dictionary<string, Store>(StringComparer.Ordinal);

        public readonly object Sync = new object();
        public readonly string Folder, DataDir, MetaPath, FilesDir, UsersPath;
        public int NextId;
        public long Seq;
        public Dictionary<int, NodeRec> Nodes;
        public Dictionary<int, PhysRec> Phys;
        private long _stampTicks = -1, _stampLen = -1;

        private Store(string folder)
        {
            Folder = folder;
            DataDir = Path.Combine(folder, "data");
            MetaPath = Path.Combine(DataDir, "db.txt");
            FilesDir = Path.Combine(DataDir, "files");
            UsersPath = Path.Combine(folder, "users.txt");
        }

        public static Store For(string folder)
        {
            string key = Path.GetFullPath(folder).TrimEnd('/', '\\');
            lock (_all)
            {
                Store s;
                if (!_all.TryGetValue(key, out s))
                {
                    s = new Store(key);
                    _all.Add(key, s);
                }
                return s;
            }
        }

        // ---------------------------------------------------------------- persistence

        /// <summary>Call under Sync before every use: loads (or creates) the metadata if it changed.</summary>
        public void Refresh()
        {
            if (!File.Exists(MetaPath))
            {
                InitEmpty();
                Save();
                return;
            }
            FileInfo fi = new FileInfo(MetaPath);
            if (Nodes != null && fi.LastWriteTimeUtc.Ticks == _stampTicks && fi.Length == _stampLen)
                return;
            Load();
            _stampTicks = fi.LastWriteTimeUtc.Ticks;
            _stampLen = fi.Length;
        }

        private void InitEmpty()
        {
            Nodes = new Dictionary<int, NodeRec>();
            Phys = new Dictionary<int, PhysRec>();
            NextId = RootId + 1;
            Seq = 0;
            NodeRec root = new NodeRec { Id = RootId, Parent = 0, Name = "", IsProject = true };
            Nodes.Add(RootId, root);
            root.History.Add(NewVer(1, "Admin", "Created", ""));
        }

        public VerRec NewVer(int num, string user, string action, string comment)
        {
            return new VerRec { Num = num, Seq = ++Seq, Ticks = DateTime.Now.Ticks, User = user ?? "", Action = action ?? "", Comment = comment ?? "" };
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unesc(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Line(params object[] fields)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                object f = fields[i];
                if (f is bool) sb.Append((bool)f ? "1" : "0");
                else if (f is string) sb.Append(Esc((string)f));
                else sb.Append(Convert.ToString(f, System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static void WriteVer(TextWriter w, string kind, int owner, VerRec v)
        {
            w.WriteLine(Line("V", kind, owner, v.Num, v.Seq, v.Ticks, v.Content, v.Ref, v.User, v.Action, v.Comment, v.Label, v.LabelComment));
        }

        public void Save()
        {
            Directory.CreateDirectory(DataDir);
            string tmp = MetaPath + ".tmp";
            using (StreamWriter w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
            {
                w.WriteLine(Line("H", 1, NextId, Seq));
                List<int> ids = new List<int>(Nodes.Keys);
                ids.Sort();
                foreach (int id in ids)
                {
                    NodeRec n = Nodes[id];
                    w.WriteLine(Line("N", n.Id, n.Parent, n.Name, n.IsProject, n.Phys, n.Deleted, n.Pin));
                    foreach (VerRec v in n.History) WriteVer(w, "N", n.Id, v);
                }
                ids = new List<int>(Phys.Keys);
                ids.Sort();
                foreach (int id in ids)
                {
                    PhysRec p = Phys[id];
                    w.WriteLine(Line("F", p.Id, p.Encoding, p.AutoDetect, p.NextContent));
                    foreach (VerRec v in p.Versions) WriteVer(w, "F", p.Id, v);
                    foreach (CoRec c in p.Checkouts)
                        w.WriteLine(Line("C", p.Id, c.User, c.Ticks, c.Project, c.Comment, c.Local, c.Machine, c.Version));
                }
            }
            if (File.Exists(MetaPath)) File.Replace(tmp, MetaPath, null);
            else File.Move(tmp, MetaPath);
            FileInfo fi = new FileInfo(MetaPath);
            _stampTicks = fi.LastWriteTimeUtc.Ticks;
            _stampLen = fi.Length;
        }

        private void Load()
        {
            Dictionary<int, NodeRec> nodes = new Dictionary<int, NodeRec>();
            Dictionary<int, PhysRec> phys = new Dictionary<int, PhysRec>();
            int nextId = RootId + 1;
            long seq = 0;
            foreach (string raw in File.ReadAllLines(MetaPath, Encoding.UTF8))
            {
                if (raw.Length == 0) continue;
                string[] f = raw.Split('\t');
                for (int i = 0; i < f.Length; i++) f[i] = Unesc(f[i]);
                switch (f[0])
                {
                    case "H":
                        nextId = int.Parse(f[2]);
                        seq = long.Parse(f[3]);
                        break;
                    case "N":
                        nodes[int.Parse(f[1])] = new NodeRec
                        {
                            Id = int.Parse(f[1]), Parent = int.Parse(f[2]), Name = f[3], IsProject = f[4] == "1",
                            Phys = int.Parse(f[5]), Deleted = f[6] == "1", Pin = int.Parse(f[7])
                        };
                        break;
                    case "F":
                        phys[int.Parse(f[1])] = new PhysRec
                        {
                            Id = int.Parse(f[1]), Encoding = int.Parse(f[2]), AutoDetect = f[3] == "1", NextContent = int.Parse(f[4])
                        };
                        break;
                    case "V":
                        {
                            VerRec v = new VerRec
                            {
                                Num = int.Parse(f[3]), Seq = long.Parse(f[4]), Ticks = long.Parse(f[5]), Content = int.Parse(f[6]),
                                Ref = int.Parse(f[7]), User = f[8], Action = f[9], Comment = f[10], Label = f[11], LabelComment = f[12]
                            };
                            int owner = int.Parse(f[2]);
                            if (f[1] == "N") nodes[owner].History.Add(v);
                            else phys[owner].Versions.Add(v);
                        }
                        break;
                    case "C":
                        phys[int.Parse(f[1])].Checkouts.Add(new CoRec
                        {
                            User = f[2], Ticks = long.Parse(f[3]), Project = f[4], Comment = f[5], Local = f[6], Machine = f[7], Version = int.Parse(f[8])
                        });
                        break;
                }
            }
            foreach (NodeRec n in nodes.Values)
            {
                NodeRec p;
                if (n.Parent != 0 && nodes.TryGetValue(n.Parent, out p)) p.Kids.Add(n.Id);
            }
            if (!nodes.ContainsKey(RootId)) throw Hr.Err(Hr.BadIni, "The stand-in database metadata has no root project: " + MetaPath);
            Nodes = nodes;
            Phys = phys;
            NextId = nextId;
            Seq = seq;
        }

        // ---------------------------------------------------------------- content

        public string ContentPath(int phys, int content)
        {
            return Path.Combine(Path.Combine(FilesDir, phys.ToString()), content.ToString());
        }

        public byte[] ReadContent(int phys, int content)
        {
            string p = ContentPath(phys, content);
            if (!File.Exists(p)) throw Hr.Err(Hr.NotFound, "The content of a file version is missing from the database: " + p);
            return File.ReadAllBytes(p);
        }

        public int WriteContent(PhysRec p, byte[] data)
        {
            int n = p.NextContent++;
            string path = ContentPath(p.Id, n);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return n;
        }

        public void DeletePhysFiles(int phys)
        {
            string dir = Path.Combine(FilesDir, phys.ToString());
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        // ---------------------------------------------------------------- tree

        public NodeRec Node(int id)
        {
            NodeRec n;
            if (!Nodes.TryGetValue(id, out n)) throw Hr.Err(Hr.NotFound, "The item no longer exists in the database.");
            return n;
        }

        public bool Exists(int id) { return Nodes.ContainsKey(id); }

        public string SpecOf(NodeRec n)
        {
            if (n.Id == RootId) return "$/";
            List<string> parts = new List<string>();
            NodeRec cur = n;
            while (cur != null && cur.Id != RootId)
            {
                parts.Insert(0, cur.Name);
                NodeRec p;
                cur = Nodes.TryGetValue(cur.Parent, out p) ? p : null;
            }
            return "$/" + string.Join("/", parts.ToArray());
        }

        public bool IsLive(NodeRec n)
        {
            // Live = neither it nor an ancestor deleted.
            NodeRec cur = n;
            while (cur != null)
            {
                if (cur.Deleted) return false;
                NodeRec p;
                cur = cur.Parent != 0 && Nodes.TryGetValue(cur.Parent, out p) ? p : null;
            }
            return true;
        }

        public List<NodeRec> Children(NodeRec n, bool includeDeleted)
        {
            List<NodeRec> list = new List<NodeRec>();
            foreach (int id in n.Kids)
            {
                NodeRec k;
                if (Nodes.TryGetValue(id, out k) && (includeDeleted || !k.Deleted)) list.Add(k);
            }
            list.Sort(delegate (NodeRec a, NodeRec b)
            {
                if (a.IsProject != b.IsProject) return a.IsProject ? -1 : 1;
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });
            return list;
        }

        /// <summary>The child with this name: the live one, or (deleted) the deleted one if any, else the live one.</summary>
        public NodeRec Child(NodeRec n, string name, bool deleted)
        {
            NodeRec live = null, dead = null;
            foreach (int id in n.Kids)
            {
                NodeRec k;
                if (!Nodes.TryGetValue(id, out k) || !string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (k.Deleted) { if (dead == null) dead = k; }
                else live = k;
            }
            if (deleted) return dead ?? live;
            return live;
        }

        public NodeRec LiveChild(NodeRec n, string name) { return Child(n, name, false); }

        public NodeRec Resolve(string spec, bool deleted)
        {
            if (spec == null) throw Hr.Err(Hr.NotFound, "No item spec given.");
            string s = spec.Trim().Replace('\\', '/');
            if (!s.StartsWith("$")) throw Hr.Err(Hr.NotFound, "'" + spec + "' is not an existing filename or project");
            string[] parts = s.Substring(1).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            NodeRec cur = Node(RootId);
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                NodeRec next = null;
                if (cur.IsProject) next = Child(cur, parts[i], deleted);
                if (next == null || (!last && !next.IsProject))
                    throw Hr.Err(Hr.NotFound, "'" + spec + "' is not an existing filename or project");
                cur = next;
            }
            return cur;
        }

        public NodeRec AddNode(NodeRec parent, string name, bool isProject, int phys)
        {
            NodeRec n = new NodeRec { Id = NextId++, Parent = parent.Id, Name = name, IsProject = isProject, Phys = phys };
            Nodes.Add(n.Id, n);
            parent.Kids.Add(n.Id);
            return n;
        }

        public PhysRec NewPhys()
        {
            PhysRec p = new PhysRec { Id = NextId++ };
            Phys.Add(p.Id, p);
            return p;
        }

        public PhysRec PhysOf(NodeRec n)
        {
            PhysRec p;
            if (n.IsProject || !Phys.TryGetValue(n.Phys, out p)) throw Hr.Err(Hr.NotFound, "The file's data is missing from the database.");
            return p;
        }

        public void AddHistory(NodeRec project, string user, string action, string comment, int refNode)
        {
            int num = project.History.Count == 0 ? 1 : project.History[project.History.Count - 1].Num + 1;
            VerRec v = NewVer(num, user, action, comment);
            v.Ref = refNode;
            project.History.Add(v);
        }

        /// <summary>Removes a node and everything under it; physical files no longer used go too.</summary>
        public void RemoveTree(NodeRec n)
        {
            foreach (int id in new List<int>(n.Kids))
            {
                NodeRec k;
                if (Nodes.TryGetValue(id, out k)) RemoveTree(k);
            }
            Nodes.Remove(n.Id);
            NodeRec p;
            if (Nodes.TryGetValue(n.Parent, out p)) p.Kids.Remove(n.Id);
            if (!n.IsProject) DropPhysIfUnused(n.Phys);
        }

        public void DropPhysIfUnused(int phys)
        {
            foreach (NodeRec o in Nodes.Values)
                if (!o.IsProject && o.Phys == phys) return;
            Phys.Remove(phys);
            DeletePhysFiles(phys);
        }

        public bool IsAncestorOrSelf(NodeRec maybeAncestor, NodeRec n)
        {
            NodeRec cur = n;
            while (cur != null)
            {
                if (cur.Id == maybeAncestor.Id) return true;
                NodeRec p;
                cur = cur.Parent != 0 && Nodes.TryGetValue(cur.Parent, out p) ? p : null;
            }
            return false;
        }
    }

    /// <summary>users.txt beside srcsafe.ini: "name:password[:rights]" per line.</summary>
    internal sealed class UserRec
    {
        public string Name, Password;
        public int Rights = -1;
        public bool Listed;
    }

    internal static class UserFile
    {
        public static List<UserRec> Read(string path)
        {
            List<UserRec> list = new List<UserRec>();
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.TrimEnd('\r');
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                    int c = line.IndexOf(':');
                    UserRec u = new UserRec { Listed = true };
                    if (c < 0) { u.Name = line.Trim(); u.Password = ""; }
                    else
                    {
                        u.Name = line.Substring(0, c).Trim();
                        string rest = line.Substring(c + 1);
                        int c2 = rest.LastIndexOf(':');
                        int r;
                        if (c2 >= 0 && int.TryParse(rest.Substring(c2 + 1).Trim(), out r))
                        {
                            u.Rights = r & 15;
                            rest = rest.Substring(0, c2);
                        }
                        u.Password = rest;
                    }
                    if (u.Name.Length > 0 && Find(list, u.Name) == null) list.Add(u);
                }
            }
            if (Find(list, "Admin") == null) list.Insert(0, new UserRec { Name = "Admin", Password = "", Listed = false });
            return list;
        }

        public static UserRec Find(List<UserRec> list, string name)
        {
            foreach (UserRec u in list)
                if (string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)) return u;
            return null;
        }

        public static void SetPassword(string path, string name, string password)
        {
            List<UserRec> list = Read(path);
            UserRec u = Find(list, name);
            if (u == null) throw Hr.Err(Hr.NoSuchUser, "User \"" + name + "\" not found");
            u.Password = password ?? "";
            u.Listed = true;
            StringBuilder sb = new StringBuilder();
            foreach (UserRec x in list)
            {
                if (!x.Listed) continue;
                sb.Append(x.Name).Append(':').Append(x.Password);
                if (x.Rights >= 0) sb.Append(':').Append(x.Rights);
                sb.Append('\n');
            }
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }

    internal static class Ini
    {
        public static Dictionary<string, string> Read(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("[")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }
    }

    internal static class Crc32
    {
        private static uint[] _table;

        public static uint Compute(byte[] data)
        {
            if (_table == null)
            {
                uint[] t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                _table = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
