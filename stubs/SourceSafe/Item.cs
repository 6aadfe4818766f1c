// STAND-IN: this is NOT Microsoft's Visual SourceSafe automation type library (ssapi.dll).
// Projects and files of the stand-in. An item is one entry of a project (a "logical" item);
// file entries point at a physical file (content, history, check-outs) that shares give to
// several projects. Branch gives the entry its own copy; a pin fixes the entry at a version.
// History action texts the ClassicService wrappers parse: in a project's own history (files
// left out) "Pinned <spec> to version <n>" and "Unpinned <spec>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

#if VSS2005
namespace SourceSafe2005TypeLib
#else
namespace SourceSafe6TypeLib
#endif
{
    internal sealed class VSSItemObject : VSSItem, IVSSItem
    {
        private const int FlagTimeMask = 12, FlagTimeMod = 8, FlagEolMask = 48, FlagEolCr = 16, FlagEolLf = 32;
        private const int FlagRecursYes = 8192, FlagKeepYes = 131072, FlagDelMask = 786432, FlagDelYes = 524288, FlagDelNoReplace = 786432;
        private const int FlagBinMask = 3145728, FlagBinTest = 1048576, FlagBinBinary = 2097152, FlagBinText = 3145728;
        private const int FlagGetNo = 134217728, FlagHistIgnoreFiles = 1073741824;

        private readonly VSSDatabaseClass _db;
        internal readonly int Id;
        internal readonly int Bound;    // 0: current; else the version this item stands for
        private readonly long _asOf;    // bound projects: state of the database at this sequence

        internal VSSItemObject(VSSDatabaseClass db, int id, int bound, long asOf)
        {
            _db = db;
            Id = id;
            Bound = bound;
            _asOf = asOf;
        }

        // ------------------------------------------------------------ plumbing

        private sealed class LocalWrite
        {
            public string Path;
            public byte[] Data;
            public long Ticks;      // 0: leave file time
            public bool Delete;
        }

        private delegate T Op<T>(Store s, NodeRec n, List<LocalWrite> writes);

        private T Read<T>(Op<T> op)
        {
            Store s = _db.OpenStore;
            List<LocalWrite> writes = new List<LocalWrite>();
            T result;
            lock (s.Sync)
            {
                s.Refresh();
                result = op(s, s.Node(Id), writes);
            }
            Flush(writes);
            return result;
        }

        private T Write<T>(Op<T> op)
        {
            Store s = _db.OpenStore;
            List<LocalWrite> writes = new List<LocalWrite>();
            T result;
            lock (s.Sync)
            {
                s.Refresh();
                try
                {
                    result = op(s, s.Node(Id), writes);
                    s.Save();
                }
                catch
                {
                    // Drop half-done changes: reload from disk on next use.
                    s.Nodes = null;
                    throw;
                }
            }
            Flush(writes);
            return result;
        }

        private static void Flush(List<LocalWrite> writes)
        {
            foreach (LocalWrite w in writes)
            {
                if (w.Delete)
                {
                    if (File.Exists(w.Path)) { File.SetAttributes(w.Path, FileAttributes.Normal); File.Delete(w.Path); }
                    continue;
                }
                string dir = Path.GetDirectoryName(w.Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(w.Path)) File.SetAttributes(w.Path, FileAttributes.Normal);
                File.WriteAllBytes(w.Path, w.Data);
                if (w.Ticks > 0) File.SetLastWriteTime(w.Path, new DateTime(w.Ticks));
            }
        }

        private string Me { get { return _db.User; } }

        private static VSSItemObject AsItemObject(VSSItem item)
        {
            VSSItemObject o = item as VSSItemObject;
            if (o == null) throw Hr.Err(Hr.NotFound, "The item does not belong to this SourceSafe stand-in.");
            return o;
        }

        private static VerRec FileVer(PhysRec p, int num)
        {
            foreach (VerRec v in p.Versions)
                if (v.Num == num) return v;
            throw Hr.Err(Hr.BadVersion, "Version " + num + " not found");
        }

        private int EffNum(NodeRec n, PhysRec p)
        {
            if (Bound > 0) return Bound;
            if (n.Pin > 0) return n.Pin;
            return p.Last.Num;
        }

        private static int LastNum(NodeRec n) { return n.History.Count == 0 ? 0 : n.History[n.History.Count - 1].Num; }

        private static NodeRec ParentOf(Store s, NodeRec n)
        {
            return n.Parent == 0 ? null : s.Node(n.Parent);
        }

        private static string ParentSpec(Store s, NodeRec n)
        {
            NodeRec p = ParentOf(s, n);
            return p == null ? "" : s.SpecOf(p);
        }

        private static void RequireProject(NodeRec n)
        {
            if (!n.IsProject) throw Hr.Err(Hr.NotFound, "'" + n.Name + "' is not a project");
        }

        private static string CheckName(string name)
        {
            string s = (name ?? "").Trim();
            if (s.Length == 0 || s.StartsWith("$") || s.IndexOfAny(new char[] { '/', '\\', ';', ':', '\t', '\r', '\n' }) >= 0)
                throw Hr.Err(Hr.Fail, "Invalid SourceSafe name: '" + name + "'");
            return s;
        }

        private VSSItemObject Child(Store s, NodeRec child, long asOf)
        {
            if (asOf <= 0) return new VSSItemObject(_db, child.Id, 0, 0);
            if (child.IsProject)
            {
                int b = 0;
                foreach (VerRec v in child.History) if (v.Seq <= asOf) b = v.Num;
                return b == 0 ? null : new VSSItemObject(_db, child.Id, b, asOf);
            }
            PhysRec p = s.PhysOf(child);
            int fb = 0;
            foreach (VerRec v in p.Versions) if (v.Seq <= asOf) fb = v.Num;
            if (child.Pin > 0 && fb > child.Pin) fb = child.Pin;
            return fb == 0 ? null : new VSSItemObject(_db, child.Id, fb, asOf);
        }

        /// <summary>Bound project: sequence its children are seen at (0 = now).</summary>
        private long AsOf(NodeRec n)
        {
            if (Bound == 0) return 0;
            if (_asOf > 0) return _asOf;
            foreach (VerRec v in n.History) if (v.Num == Bound) return v.Seq;
            return 0;
        }

        private static string ResolveLocal(string local, string name)
        {
            if (string.IsNullOrEmpty(local)) return "";
            if (Directory.Exists(local)) return Path.Combine(local, name);
            return local;
        }

        private static byte[] ConvertEol(byte[] data, int flags, int encoding)
        {
            int eol = flags & FlagEolMask;
            if (eol == 0 || !(encoding == Store.EncAnsi || encoding == Store.EncUtf8)) return data;
            byte[] nl = eol == FlagEolCr ? new byte[] { 13 } : eol == FlagEolLf ? new byte[] { 10 } : new byte[] { 13, 10 };
            MemoryStream ms = new MemoryStream(data.Length + 64);
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b == 13)
                {
                    if (i + 1 < data.Length && data[i + 1] == 10) i++;
                    ms.Write(nl, 0, nl.Length);
                }
                else if (b == 10) ms.Write(nl, 0, nl.Length);
                else ms.WriteByte(b);
            }
            return ms.ToArray();
        }

        private static int DetectEncoding(byte[] data)
        {
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return Store.EncUtf8;
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Store.EncUnicode;
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Store.EncUnicodeBE;
            int n = Math.Min(data.Length, 8000);
            for (int i = 0; i < n; i++) if (data[i] == 0) return Store.EncBinary;
            return Store.EncAnsi;
        }

        private string RenderAction(Store s, VerRec v)
        {
            NodeRec r;
            if (v.Ref > 0 && s.Nodes.TryGetValue(v.Ref, out r))
            {
                if (v.Action.StartsWith("Pinned "))
                {
                    int at = v.Action.LastIndexOf(" to version ");
                    if (at > 0) return "Pinned " + s.SpecOf(r) + v.Action.Substring(at);
                }
                else if (v.Action.StartsWith("Unpinned "))
                    return "Unpinned " + s.SpecOf(r);
            }
            return v.Action;
        }

        // ------------------------------------------------------------ properties

        public string Spec
        {
            get { return Read((s, n, w) => s.SpecOf(n) + (Bound > 0 ? ";" + Bound : "")); }
        }

        public string Name
        {
            get { return Read((s, n, w) => n.Name); }
            set
            {
                Write((s, n, w) =>
                {
                    if (n.Id == Store.RootId) throw Hr.Err(Hr.Fail, "The root project cannot be renamed.");
                    string name = CheckName(value);
                    if (name == n.Name) return 0;
                    NodeRec parent = s.Node(n.Parent);
                    NodeRec other = s.LiveChild(parent, name);
                    if (other != null && other.Id != n.Id) throw Hr.Err(Hr.Exists, "An item with the name " + name + " already exists");
                    s.AddHistory(parent, Me, "Renamed " + n.Name + " to " + name, "", n.Id);
                    n.Name = name;
                    return 0;
                });
            }
        }

        public int Type { get { return Read((s, n, w) => n.IsProject ? 0 : 1); } }

        public bool Binary
        {
            get { return Read((s, n, w) => !n.IsProject && s.PhysOf(n).Encoding == Store.EncBinary); }
            set
            {
                Write((s, n, w) =>
                {
                    if (n.IsProject) return 0;
                    PhysRec p = s.PhysOf(n);
                    if (value) p.Encoding = Store.EncBinary;
                    else if (p.Encoding == Store.EncBinary) p.Encoding = Store.EncAnsi;
                    return 0;
                });
            }
        }

        public bool Deleted
        {
            get { return Read((s, n, w) => n.Deleted); }
            set
            {
                Write((s, n, w) =>
                {
                    if (n.Deleted == value) return 0;
                    if (n.Id == Store.RootId) throw Hr.Err(Hr.Fail, "The root project cannot be deleted.");
                    NodeRec parent = s.Node(n.Parent);
                    if (!value && s.LiveChild(parent, n.Name) != null)
                        throw Hr.Err(Hr.Exists, "An item with the name " + n.Name + " already exists");
                    n.Deleted = value;
                    s.AddHistory(parent, Me, (value ? "Deleted " : "Recovered ") + n.Name, "", n.Id);
                    return 0;
                });
            }
        }

        public string LocalSpec
        {
            get
            {
                return Read((s, n, w) =>
                {
                    string l;
                    lock (_db.LocalSpecs) if (_db.LocalSpecs.TryGetValue(n.Id, out l)) return l;
                    if (!n.IsProject)
                        foreach (CoRec c in s.PhysOf(n).Checkouts)
                            if (string.Equals(c.User, Me, StringComparison.OrdinalIgnoreCase)) return c.Local;
                    return "";
                });
            }
            set
            {
                Read((s, n, w) => { lock (_db.LocalSpecs) _db.LocalSpecs[n.Id] = value ?? ""; return 0; });
            }
        }

        public VSSItem Parent
        {
            get { return Read<VSSItem>((s, n, w) => n.Parent == 0 ? null : new VSSItemObject(_db, n.Parent, 0, 0)); }
        }

        public int VersionNumber
        {
            get
            {
                return Read((s, n, w) =>
                {
                    if (n.IsProject) return Bound > 0 ? Bound : LastNum(n);
                    return EffNum(n, s.PhysOf(n));
                });
            }
        }

        public int IsCheckedOut
        {
            get
            {
                return Read((s, n, w) =>
                {
                    if (n.IsProject) return 0;
                    int status = 0;
                    foreach (CoRec c in s.PhysOf(n).Checkouts)
                    {
                        if (string.Equals(c.User, Me, StringComparison.OrdinalIgnoreCase)) return 2;
                        status = 1;
                    }
                    return status;
                });
            }
        }

        public IVSSCheckouts Checkouts
        {
            get
            {
                return Read((s, n, w) =>
                {
                    List<IVSSCheckout> list = new List<IVSSCheckout>();
                    if (!n.IsProject)
                        foreach (CoRec c in s.PhysOf(n).Checkouts) list.Add(new VSSCheckoutObject(c));
                    return (IVSSCheckouts)new VSSCheckoutsObject(list);
                });
            }
        }

        public IVSSItems Links
        {
            get
            {
                return Read((s, n, w) =>
                {
                    List<VSSItem> list = new List<VSSItem>();
                    if (n.IsProject) list.Add(new VSSItemObject(_db, n.Id, 0, 0));
                    else
                    {
                        List<int> ids = new List<int>();
                        foreach (NodeRec o in s.Nodes.Values)
                            if (!o.IsProject && o.Phys == n.Phys && s.IsLive(o)) ids.Add(o.Id);
                        if (!ids.Contains(n.Id)) ids.Add(n.Id);
                        ids.Sort();
                        foreach (int id in ids) list.Add(new VSSItemObject(_db, id, 0, 0));
                    }
                    return (IVSSItems)new VSSItemsObject(list);
                });
            }
        }

        public IVSSItems get_Items(bool IncludeDeleted)
        {
            return Read((s, n, w) =>
            {
                List<VSSItem> list = new List<VSSItem>();
                if (n.IsProject)
                {
                    long asOf = AsOf(n);
                    foreach (NodeRec k in s.Children(n, IncludeDeleted))
                    {
                        VSSItemObject o = Child(s, k, asOf);
                        if (o != null) list.Add(o);
                    }
                }
                return (IVSSItems)new VSSItemsObject(list);
            });
        }

        public bool get_IsDifferent(string Local)
        {
            byte[] mine = Read((s, n, w) =>
            {
                if (n.IsProject) throw Hr.Err(Hr.NotFound, "'" + n.Name + "' is a project, not a file");
                PhysRec p = s.PhysOf(n);
                return s.ReadContent(p.Id, FileVer(p, EffNum(n, p)).Content);
            });
            if (string.IsNullOrEmpty(Local) || !File.Exists(Local)) return true;
            byte[] theirs = File.ReadAllBytes(Local);
            if (theirs.Length != mine.Length) return true;
            for (int i = 0; i < mine.Length; i++) if (mine[i] != theirs[i]) return true;
            return false;
        }

        // ------------------------------------------------------------ history

        public IVSSVersions get_Versions(int iFlags)
        {
            return Read((s, n, w) =>
            {
                bool recurse = (iFlags & FlagRecursYes) != 0;
                bool ignoreFiles = (iFlags & FlagHistIgnoreFiles) != 0;
                List<KeyValuePair<VerRec, NodeRec>> all = new List<KeyValuePair<VerRec, NodeRec>>();
                Collect(s, n, recurse, ignoreFiles, all);
                long limit = long.MaxValue;
                if (Bound > 0)
                {
                    if (n.IsProject) limit = AsOf(n);
                    else foreach (VerRec v in s.PhysOf(n).Versions) if (v.Num == Bound) limit = v.Seq;
                }
                all.Sort((a, b) => b.Key.Seq.CompareTo(a.Key.Seq));
                List<IVSSVersion> list = new List<IVSSVersion>();
                foreach (KeyValuePair<VerRec, NodeRec> e in all)
                    if (e.Key.Seq <= limit) list.Add(new VSSVersionObject(_db, e.Value.Id, e.Key, RenderAction(s, e.Key)));
                return (IVSSVersions)new VSSVersionsObject(list);
            });
        }

        private static void Collect(Store s, NodeRec n, bool recurse, bool ignoreFiles, List<KeyValuePair<VerRec, NodeRec>> all)
        {
            if (!n.IsProject)
            {
                foreach (VerRec v in s.PhysOf(n).Versions) all.Add(new KeyValuePair<VerRec, NodeRec>(v, n));
                return;
            }
            foreach (VerRec v in n.History) all.Add(new KeyValuePair<VerRec, NodeRec>(v, n));
            foreach (NodeRec k in s.Children(n, false))
            {
                if (k.IsProject) { if (recurse) Collect(s, k, true, ignoreFiles, all); }
                else if (!ignoreFiles) Collect(s, k, false, ignoreFiles, all);
            }
        }

        public VSSItem get_Version(object Version)
        {
            return Read<VSSItem>((s, n, w) =>
            {
                List<VerRec> own = n.IsProject ? n.History : s.PhysOf(n).Versions;
                VerRec found = null;
                long asOf = 0;
                string label = Version as string;
                int num;
                if (Version is DateTime)
                {
                    long ticks = ((DateTime)Version).Ticks;
                    foreach (VerRec v in own) if (v.Ticks <= ticks) found = v;
                    asOf = SeqAt(s, ticks);
                }
                else if (label != null && !int.TryParse(label.Trim(), out num))
                {
                    for (int i = own.Count - 1; i >= 0 && found == null; i--)
                        if (string.Equals(own[i].Label, label, StringComparison.OrdinalIgnoreCase)) found = own[i];
                    if (found != null) asOf = found.Seq;
                    else
                    {
                        // A label on an enclosing project: the item as it was when it was applied.
                        for (NodeRec p = ParentOf(s, n); p != null && asOf == 0; p = ParentOf(s, p))
                            for (int i = p.History.Count - 1; i >= 0; i--)
                                if (string.Equals(p.History[i].Label, label, StringComparison.OrdinalIgnoreCase)) { asOf = p.History[i].Seq; break; }
                        if (asOf > 0) foreach (VerRec v in own) if (v.Seq <= asOf) found = v;
                    }
                }
                else
                {
                    try { num = Convert.ToInt32(label != null ? label.Trim() : Version); }
                    catch (Exception) { throw Hr.Err(Hr.BadVersion, "Version " + Version + " not found"); }
                    foreach (VerRec v in own) if (v.Num == num) found = v;
                    if (found != null && n.IsProject)
                    {
                        int idx = own.IndexOf(found);
                        asOf = idx + 1 < own.Count ? own[idx + 1].Seq - 1 : s.Seq;
                    }
                }
                if (found == null) throw Hr.Err(Hr.BadVersion, "Version " + Version + " not found");
                if (!n.IsProject && n.Pin > 0 && found.Num > n.Pin && !(Version is int || Version is short || Version is long))
                    found = FileVer(s.PhysOf(n), n.Pin);
                return new VSSItemObject(_db, n.Id, found.Num, n.IsProject ? (asOf > 0 ? asOf : found.Seq) : 0);
            });
        }

        private static long SeqAt(Store s, long ticks)
        {
            long max = 0;
            foreach (NodeRec n in s.Nodes.Values) foreach (VerRec v in n.History) if (v.Ticks <= ticks && v.Seq > max) max = v.Seq;
            foreach (PhysRec p in s.Phys.Values) foreach (VerRec v in p.Versions) if (v.Ticks <= ticks && v.Seq > max) max = v.Seq;
            return max;
        }

        public void Label(string Label, string Comment)
        {
            Write((s, n, w) =>
            {
                if (string.IsNullOrEmpty(Label)) throw Hr.Err(Hr.Fail, "A label cannot be empty.");
                if (n.IsProject)
                {
                    s.AddHistory(n, Me, "Labeled", "", 0);
                    VerRec v = n.History[n.History.Count - 1];
                    v.Label = Label;
                    v.LabelComment = Comment ?? "";
                }
                else
                {
                    PhysRec p = s.PhysOf(n);
                    VerRec v = s.NewVer(p.Last.Num + 1, Me, "Labeled", "");
                    v.Content = FileVer(p, EffNum(n, p)).Content;
                    v.Label = Label;
                    v.LabelComment = Comment ?? "";
                    p.Versions.Add(v);
                }
                return 0;
            });
        }

        // ------------------------------------------------------------ get / check-out / check-in

        public void Get(ref string Local, int iFlags)
        {
            string local = Local;
            string result = Read((s, n, w) =>
            {
                if (n.IsProject)
                {
                    if (string.IsNullOrEmpty(local)) throw Hr.Err(Hr.Fail, "No local folder given for " + s.SpecOf(n));
                    GetProject(s, n, local, iFlags, AsOf(n), w);
                    return local;
                }
                string path = ResolveLocal(local, n.Name);
                if (path.Length == 0)
                {
                    string l;
                    lock (_db.LocalSpecs) _db.LocalSpecs.TryGetValue(n.Id, out l);
                    path = ResolveLocal(l, n.Name);
                }
                if (path.Length == 0) throw Hr.Err(Hr.Fail, "No local path given for " + s.SpecOf(n));
                PhysRec p = s.PhysOf(n);
                w.Add(FileWrite(s, p, FileVer(p, EffNum(n, p)), path, iFlags));
                return path;
            });
            Local = result;
        }

        private static LocalWrite FileWrite(Store s, PhysRec p, VerRec v, string path, int flags)
        {
            byte[] data = ConvertEol(s.ReadContent(p.Id, v.Content), flags, p.Encoding);
            int t = flags & FlagTimeMask;
            return new LocalWrite { Path = path, Data = data, Ticks = (t == FlagTimeMod || t == FlagTimeMask) ? v.Ticks : 0 };
        }

        private void GetProject(Store s, NodeRec n, string dir, int flags, long asOf, List<LocalWrite> w)
        {
            Directory.CreateDirectory(dir);
            foreach (NodeRec k in s.Children(n, false))
            {
                VSSItemObject o = Child(s, k, asOf);
                if (o == null) continue;
                if (k.IsProject)
                {
                    if ((flags & FlagRecursYes) != 0) GetProject(s, k, Path.Combine(dir, k.Name), flags, asOf, w);
                }
                else
                {
                    PhysRec p = s.PhysOf(k);
                    int num = o.Bound > 0 ? o.Bound : (k.Pin > 0 ? k.Pin : p.Last.Num);
                    w.Add(FileWrite(s, p, FileVer(p, num), Path.Combine(dir, k.Name), flags));
                }
            }
        }

        private delegate void FileOp(Store s, NodeRec file, string local);

        private static void ForFiles(Store s, NodeRec project, string local, int flags, FileOp op)
        {
            foreach (NodeRec k in s.Children(project, false))
            {
                string sub = string.IsNullOrEmpty(local) ? "" : Path.Combine(local, k.Name);
                if (k.IsProject) { if ((flags & FlagRecursYes) != 0) ForFiles(s, k, sub, flags, op); }
                else op(s, k, sub);
            }
        }

        private static CoRec MyCheckout(PhysRec p, string user)
        {
            foreach (CoRec c in p.Checkouts)
                if (string.Equals(c.User, user, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        public void Checkout(string Comment, string Local, int iFlags)
        {
            Write((s, n, w) =>
            {
                if (n.IsProject) ForFiles(s, n, Local, iFlags, (s2, f, l) => CheckoutFile(s2, f, l, Comment, iFlags, w));
                else CheckoutFile(s, n, ResolveLocal(Local, n.Name), Comment, iFlags, w);
                return 0;
            });
        }

        private void CheckoutFile(Store s, NodeRec n, string local, string comment, int flags, List<LocalWrite> w)
        {
            PhysRec p = s.PhysOf(n);
            if (n.Pin > 0) throw Hr.Err(Hr.Pinned, "File " + s.SpecOf(n) + " is pinned to version " + n.Pin + " and cannot be checked out");
            if (MyCheckout(p, Me) != null) throw Hr.Err(Hr.CheckedOutByYou, "You currently have file " + n.Name + " checked out");
            if (p.Checkouts.Count > 0 && !_db.MultipleCheckouts)
                throw Hr.Err(Hr.CheckedOutByOther, "File " + n.Name + " is checked out by " + p.Checkouts[0].User);
            p.Checkouts.Add(new CoRec
            {
                User = Me, Ticks = DateTime.Now.Ticks, Project = ParentSpec(s, n), Comment = comment ?? "",
                Local = local ?? "", Machine = Environment.MachineName, Version = p.Last.Num
            });
            if ((flags & FlagGetNo) != FlagGetNo && !string.IsNullOrEmpty(local))
                w.Add(FileWrite(s, p, p.Last, local, flags));
        }

        public void Checkin(string Comment, string Local, int iFlags)
        {
            Write((s, n, w) =>
            {
                if (n.IsProject)
                    ForFiles(s, n, Local, iFlags, (s2, f, l) =>
                    {
                        if (MyCheckout(s2.PhysOf(f), Me) != null) CheckinFile(s2, f, l, Comment, iFlags, w);
                    });
                else CheckinFile(s, n, ResolveLocal(Local, n.Name), Comment, iFlags, w);
                return 0;
            });
        }

        private void CheckinFile(Store s, NodeRec n, string local, string comment, int flags, List<LocalWrite> w)
        {
            PhysRec p = s.PhysOf(n);
            if (n.Pin > 0) throw Hr.Err(Hr.Pinned, "File " + s.SpecOf(n) + " is pinned to version " + n.Pin + " and cannot be checked in");
            CoRec co = MyCheckout(p, Me);
            if (co == null) throw Hr.Err(Hr.NotCheckedOut, "File " + n.Name + " is not checked out");
            string path = string.IsNullOrEmpty(local) || (!File.Exists(local) && !string.IsNullOrEmpty(co.Local) && File.Exists(co.Local)) ? co.Local : local;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw Hr.Err(Hr.NotFound, "File " + (string.IsNullOrEmpty(path) ? n.Name : path) + " not found");
            byte[] data = File.ReadAllBytes(path);
            VerRec v = s.NewVer(p.Last.Num + 1, Me, "Checked in " + ParentSpec(s, n), comment);
            v.Content = s.WriteContent(p, data);
            p.Versions.Add(v);
            if ((flags & FlagKeepYes) != FlagKeepYes) p.Checkouts.Remove(co);
            else co.Version = v.Num;
            if ((flags & FlagDelMask) == FlagDelYes) w.Add(new LocalWrite { Path = path, Delete = true });
        }

        public void UndoCheckout(string Local, int iFlags)
        {
            Write((s, n, w) =>
            {
                if (n.IsProject)
                    ForFiles(s, n, Local, iFlags, (s2, f, l) =>
                    {
                        if (MyCheckout(s2.PhysOf(f), Me) != null) UndoFile(s2, f, l, iFlags, w);
                    });
                else UndoFile(s, n, ResolveLocal(Local, n.Name), iFlags, w);
                return 0;
            });
        }

        private void UndoFile(Store s, NodeRec n, string local, int flags, List<LocalWrite> w)
        {
            PhysRec p = s.PhysOf(n);
            CoRec co = MyCheckout(p, Me);
            if (co == null) throw Hr.Err(Hr.NotCheckedOut, "File " + n.Name + " is not checked out");
            p.Checkouts.Remove(co);
            string path = string.IsNullOrEmpty(local) ? co.Local : local;
            if (string.IsNullOrEmpty(path)) return;
            int del = flags & FlagDelMask;
            if (del == FlagDelYes) w.Add(new LocalWrite { Path = path, Delete = true });
            else if (del != FlagDelNoReplace)
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || Directory.Exists(dir))
                    w.Add(FileWrite(s, p, FileVer(p, EffNum(n, p)), path, flags));
            }
        }

        // ------------------------------------------------------------ structure

        public VSSItem Add(string Local, string Comment, int iFlags)
        {
            return AddCore(Local, Comment, iFlags, -1);
        }

#if VSS2005
        public VSSItem AddWithEncoding(string Local, VSSItemEncoding Encoding, string Comment, int iFlags)
        {
            return AddCore(Local, Comment, iFlags, (int)Encoding);
        }
#endif

        private VSSItem AddCore(string local, string comment, int flags, int encoding)
        {
            return Write<VSSItem>((s, n, w) =>
            {
                RequireProject(n);
                if (string.IsNullOrEmpty(local)) throw Hr.Err(Hr.NotFound, "No local file given to add");
                string full = local.TrimEnd('/', '\\');
                NodeRec added;
                if (Directory.Exists(full)) added = AddDirectory(s, n, full, comment, flags, encoding);
                else if (File.Exists(full)) added = AddFile(s, n, full, comment, flags, encoding);
                else throw Hr.Err(Hr.NotFound, "File " + local + " not found");
                return new VSSItemObject(_db, added.Id, 0, 0);
            });
        }

        private NodeRec AddFile(Store s, NodeRec project, string path, string comment, int flags, int encoding)
        {
            string name = CheckName(Path.GetFileName(path));
            if (s.LiveChild(project, name) != null) throw Hr.Err(Hr.Exists, s.SpecOf(project).TrimEnd('/') + "/" + name + " already exists");
            byte[] data = File.ReadAllBytes(path);
            PhysRec p = s.NewPhys();
            int bin = flags & FlagBinMask;
            if (encoding >= 0) p.Encoding = encoding;
            else if (bin == FlagBinBinary) p.Encoding = Store.EncBinary;
            else if (bin == FlagBinText) { int d = DetectEncoding(data); p.Encoding = d == Store.EncBinary ? Store.EncAnsi : d; }
            else { p.Encoding = DetectEncoding(data); p.AutoDetect = true; }
            VerRec v = s.NewVer(1, Me, "Created", comment);
            v.Content = s.WriteContent(p, data);
            p.Versions.Add(v);
            NodeRec node = s.AddNode(project, name, false, p.Id);
            s.AddHistory(project, Me, "Added " + name, comment, node.Id);
            return node;
        }

        private NodeRec AddDirectory(Store s, NodeRec project, string dir, string comment, int flags, int encoding)
        {
            NodeRec sub = NewProject(s, project, Path.GetFileName(dir), comment);
            foreach (string f in Directory.GetFiles(dir)) AddFile(s, sub, f, comment, flags, encoding);
            if ((flags & FlagRecursYes) != 0)
                foreach (string d in Directory.GetDirectories(dir)) AddDirectory(s, sub, d, comment, flags, encoding);
            return sub;
        }

        private NodeRec NewProject(Store s, NodeRec parent, string rawName, string comment)
        {
            string name = CheckName(rawName);
            if (s.LiveChild(parent, name) != null) throw Hr.Err(Hr.Exists, s.SpecOf(parent).TrimEnd('/') + "/" + name + " already exists");
            NodeRec sub = s.AddNode(parent, name, true, 0);
            s.AddHistory(sub, Me, "Created", comment, 0);
            s.AddHistory(parent, Me, "Added " + name, comment, sub.Id);
            return sub;
        }

        public VSSItem NewSubproject(string Name, string Comment)
        {
            return Write<VSSItem>((s, n, w) =>
            {
                RequireProject(n);
                return new VSSItemObject(_db, NewProject(s, n, Name, Comment).Id, 0, 0);
            });
        }

        /// <summary>
        /// Shares a file into this project. Sharing a version-bound item (get_Version) of a file
        /// already in this project pins it there at that version; sharing the plain item of a
        /// pinned file unpins it. Sharing a project shares its files (and subprojects) into a new
        /// subproject of the same name.
        /// </summary>
        public void Share(VSSItem pIItem, string Comment, int iFlags)
        {
            VSSItemObject src = AsItemObject(pIItem);
            Write((s, n, w) =>
            {
                RequireProject(n);
                ShareInto(s, n, s.Node(src.Id), src.Bound, Comment ?? "");
                return 0;
            });
        }

        private void ShareInto(Store s, NodeRec project, NodeRec src, int bound, string comment)
        {
            if (src.IsProject)
            {
                if (s.IsAncestorOrSelf(src, project)) throw Hr.Err(Hr.Fail, "A project cannot be shared into itself");
                NodeRec sub = NewProject(s, project, src.Name, comment);
                foreach (NodeRec k in s.Children(src, false)) ShareInto(s, sub, k, 0, comment);
                return;
            }
            PhysRec p = s.PhysOf(src);
            NodeRec existing = s.LiveChild(project, src.Name);
            if (existing == null)
                foreach (int id in project.Kids)
                {
                    NodeRec k;
                    if (s.Nodes.TryGetValue(id, out k) && !k.Deleted && !k.IsProject && k.Phys == p.Id) existing = k;
                }
            if (existing != null)
            {
                if (existing.IsProject || existing.Phys != p.Id)
                    throw Hr.Err(Hr.Exists, s.SpecOf(existing) + " already exists");
                if (bound > 0)
                {
                    FileVer(p, bound);
                    existing.Pin = bound;
                    s.AddHistory(project, Me, "Pinned " + s.SpecOf(existing) + " to version " + bound, comment, existing.Id);
                }
                else if (existing.Pin > 0)
                {
                    existing.Pin = 0;
                    s.AddHistory(project, Me, "Unpinned " + s.SpecOf(existing), comment, existing.Id);
                }
                else throw Hr.Err(Hr.Exists, s.SpecOf(existing) + " already exists");
                return;
            }
            string srcSpec = s.SpecOf(src);
            NodeRec node = s.AddNode(project, src.Name, false, p.Id);
            s.AddHistory(project, Me, "Shared " + srcSpec, comment, node.Id);
            if (bound > 0)
            {
                FileVer(p, bound);
                node.Pin = bound;
                s.AddHistory(project, Me, "Pinned " + s.SpecOf(node) + " to version " + bound, comment, node.Id);
            }
        }

        public VSSItem Branch(string Comment, int iFlags)
        {
            return Write<VSSItem>((s, n, w) =>
            {
                if (n.IsProject) ForFiles(s, n, "", FlagRecursYes, (s2, f, l) => BranchFile(s2, f, Comment));
                else BranchFile(s, n, Comment);
                return new VSSItemObject(_db, n.Id, 0, 0);
            });
        }

        private void BranchFile(Store s, NodeRec n, string comment)
        {
            PhysRec old = s.PhysOf(n);
            PhysRec np = s.NewPhys();
            np.Encoding = old.Encoding;
            np.AutoDetect = old.AutoDetect;
            int upTo = n.Pin > 0 ? n.Pin : old.Last.Num;
            Dictionary<int, int> copied = new Dictionary<int, int>();
            foreach (VerRec v in old.Versions)
            {
                if (v.Num > upTo) break;
                VerRec c = v.Clone();
                int nc;
                if (!copied.TryGetValue(v.Content, out nc))
                {
                    nc = s.WriteContent(np, s.ReadContent(old.Id, v.Content));
                    copied.Add(v.Content, nc);
                }
                c.Content = nc;
                np.Versions.Add(c);
            }
            VerRec b = s.NewVer(np.Last.Num + 1, Me, "Branched from " + s.SpecOf(n), comment);
            b.Content = np.Last.Content;
            np.Versions.Add(b);
            // The entry's own check-outs follow it to its copy.
            foreach (CoRec co in new List<CoRec>(old.Checkouts))
                if (string.Equals(co.Project, ParentSpec(s, n), StringComparison.OrdinalIgnoreCase))
                {
                    old.Checkouts.Remove(co);
                    np.Checkouts.Add(co);
                }
            n.Phys = np.Id;
            n.Pin = 0;
            s.DropPhysIfUnused(old.Id);
        }

        public void Destroy()
        {
            Write((s, n, w) =>
            {
                if (n.Id == Store.RootId) throw Hr.Err(Hr.Fail, "The root project cannot be destroyed.");
                NodeRec parent = s.Node(n.Parent);
                s.AddHistory(parent, Me, "Destroyed " + n.Name, "", 0);
                s.RemoveTree(n);
                lock (_db.LocalSpecs) _db.LocalSpecs.Remove(n.Id);
                return 0;
            });
        }

        public void Move(VSSItem pINewParent)
        {
            VSSItemObject target = AsItemObject(pINewParent);
            Write((s, n, w) =>
            {
                if (n.Id == Store.RootId) throw Hr.Err(Hr.Fail, "The root project cannot be moved.");
                NodeRec dest = s.Node(target.Id);
                RequireProject(dest);
                if (dest.Id == n.Parent) return 0;
                if (s.IsAncestorOrSelf(n, dest)) throw Hr.Err(Hr.Fail, "A project cannot be moved into itself");
                if (s.LiveChild(dest, n.Name) != null) throw Hr.Err(Hr.Exists, s.SpecOf(dest).TrimEnd('/') + "/" + n.Name + " already exists");
                NodeRec old = s.Node(n.Parent);
                string oldSpec = s.SpecOf(old);
                s.AddHistory(old, Me, "Moved " + n.Name + " to " + s.SpecOf(dest), "", n.Id);
                old.Kids.Remove(n.Id);
                dest.Kids.Add(n.Id);
                n.Parent = dest.Id;
                s.AddHistory(dest, Me, "Moved " + n.Name + " from " + oldSpec, "", n.Id);
                return 0;
            });
        }

#if VSS2005
        // ------------------------------------------------------------ VSS 2005 members

        public bool AutoDetectEncoding
        {
            get { return Read((s, n, w) => !n.IsProject && s.PhysOf(n).AutoDetect); }
            set { Write((s, n, w) => { if (!n.IsProject) s.PhysOf(n).AutoDetect = value; return 0; }); }
        }

        public VSSItemEncoding Encoding
        {
            get { return Read((s, n, w) => n.IsProject ? VSSItemEncoding.VSSITEM_ANSI : (VSSItemEncoding)s.PhysOf(n).Encoding); }
            set { Write((s, n, w) => { if (!n.IsProject) s.PhysOf(n).Encoding = (int)value; return 0; }); }
        }

        private byte[] Content()
        {
            return Read((s, n, w) =>
            {
                if (n.IsProject) return new byte[0];
                PhysRec p = s.PhysOf(n);
                return s.ReadContent(p.Id, FileVer(p, EffNum(n, p)).Content);
            });
        }

        public int CRC { get { return unchecked((int)Crc32.Compute(Content())); } }

        public int Size { get { return Content().Length; } }

        public bool IsPinned { get { return Read((s, n, w) => !n.IsProject && n.Pin > 0); } }

        public IVSSVersion VSSVersion
        {
            get
            {
                return Read<IVSSVersion>((s, n, w) =>
                {
                    VerRec v = null;
                    if (n.IsProject)
                    {
                        int num = Bound > 0 ? Bound : LastNum(n);
                        foreach (VerRec h in n.History) if (h.Num == num) v = h;
                    }
                    else
                    {
                        PhysRec p = s.PhysOf(n);
                        v = FileVer(p, EffNum(n, p));
                    }
                    return v == null ? null : new VSSVersionObject(_db, n.Id, v, RenderAction(s, v));
                });
            }
        }
#endif
    }
}
