// STAND-IN: this is NOT Microsoft's Visual SourceSafe automation type library (ssapi.dll).
// It is a small managed replacement, written from the ClassicService wrappers (VSS6*.cs,
// VSS2005*.cs, VSS6FinEnum*.cs), that declares only the types and members those wrappers use and
// does the real work on disk (see Store.cs). The same source builds as SourceSafe6TypeLib and,
// with VSS2005 defined, as SourceSafe2005TypeLib.
using System;
using System.Collections;
using System.Reflection;

#if VSS2005
[assembly: AssemblyTitle("SourceSafe2005TypeLib (stand-in for the VSS 2005 automation type library)")]
[assembly: AssemblyVersion("8.0.0.0")]
[assembly: AssemblyFileVersion("8.0.50727.42")]
#else
[assembly: AssemblyTitle("SourceSafe6TypeLib (stand-in for the VSS 6 automation type library)")]
[assembly: AssemblyVersion("6.0.0.0")]
[assembly: AssemblyFileVersion("6.0.31222.0")]
#endif
[assembly: AssemblyDescription("Stand-in for Visual SourceSafe automation; not the real ssapi.dll")]

#if VSS2005
namespace SourceSafe2005TypeLib
#else
namespace SourceSafe6TypeLib
#endif
{
    /// <summary>Flag bits, same values as ClassicService's VSStoSOSFlags.</summary>
    [Flags]
    public enum VSSFlags
    {
        VSSFLAG_USERRONO = 1, VSSFLAG_USERROYES = 2, VSSFLAG_TIMENOW = 4, VSSFLAG_TIMEMOD = 8, VSSFLAG_TIMEUPD = 12,
        VSSFLAG_EOLCR = 16, VSSFLAG_EOLLF = 32, VSSFLAG_EOLCRLF = 48,
        VSSFLAG_REPASK = 64, VSSFLAG_REPREPLACE = 128, VSSFLAG_REPSKIP = 192, VSSFLAG_REPMERGE = 256,
        VSSFLAG_CMPFULL = 512, VSSFLAG_CMPTIME = 1024, VSSFLAG_CMPCHKSUM = 1536, VSSFLAG_CMPFAIL = 2048,
        VSSFLAG_RECURSNO = 4096, VSSFLAG_RECURSYES = 8192,
        VSSFLAG_FORCEDIRNO = 16384, VSSFLAG_FORCEDIRYES = 32768,
        VSSFLAG_KEEPNO = 65536, VSSFLAG_KEEPYES = 131072,
        VSSFLAG_DELNO = 262144, VSSFLAG_DELYES = 524288, VSSFLAG_DELNOREPLACE = 786432,
        VSSFLAG_BINTEST = 1048576, VSSFLAG_BINBINARY = 2097152, VSSFLAG_BINTEXT = 3145728,
        VSSFLAG_DELTAYES = 4194304, VSSFLAG_DELTANO = 8388608,
        VSSFLAG_UPDASK = 16777216, VSSFLAG_UPDUPDATE = 33554432, VSSFLAG_UPDUNCH = 50331648,
        VSSFLAG_GETYES = 67108864, VSSFLAG_GETNO = 134217728,
        VSSFLAG_CHKEXCLUSIVEYES = 268435456, VSSFLAG_CHKEXCLUSIVENO = 536870912,
        VSSFLAG_HISTIGNOREFILES = 1073741824,
    }

    public enum VSSItemType
    {
        VSSITEM_PROJECT = 0,
        VSSITEM_FILE = 1,
    }

#if VSS2005
    public enum VSSItemEncoding
    {
        VSSITEM_ANSI = 0,
        VSSITEM_BINARY = 1,
        VSSITEM_UNICODE = 2,
        VSSITEM_UNICODE_BIGENDIAN = 3,
        VSSITEM_UNICODEUTF8 = 4,
    }
#endif

    public interface IVSSDatabase
    {
        /// <summary>SrcSafeIni: path of the database's srcsafe.ini (or its folder).</summary>
        void Open(string SrcSafeIni, string Username, string Password);
        string SrcSafeIni { get; }
        string DatabaseName { get; }
        string Username { get; }
        string CurrentProject { get; set; }
        VSSItem get_VSSItem(string Spec, bool Deleted);
        IVSSUser get_User(string Name);
        bool ProjectRightsEnabled { get; }
        int DefaultProjectRights { get; }
#if VSS2005
        void Close();
#endif
    }

    public interface VSSDatabase : IVSSDatabase
    {
    }

    public interface IVSSItem
    {
        string Spec { get; }
        bool Binary { get; set; }
        bool Deleted { get; set; }
        /// <summary>0 project, 1 file (VSSItemType).</summary>
        int Type { get; }
        string LocalSpec { get; set; }
        string Name { get; set; }
        VSSItem Parent { get; }
        int VersionNumber { get; }
        IVSSItems get_Items(bool IncludeDeleted);
        void Get(ref string Local, int iFlags);
        void Checkout(string Comment, string Local, int iFlags);
        void Checkin(string Comment, string Local, int iFlags);
        void UndoCheckout(string Local, int iFlags);
        /// <summary>0 not checked out, 1 checked out by another user, 2 checked out by me.</summary>
        int IsCheckedOut { get; }
        IVSSCheckouts Checkouts { get; }
        bool get_IsDifferent(string Local);
        VSSItem Add(string Local, string Comment, int iFlags);
        VSSItem NewSubproject(string Name, string Comment);
        void Share(VSSItem pIItem, string Comment, int iFlags);
        void Destroy();
        void Move(VSSItem pINewParent);
        void Label(string Label, string Comment);
        IVSSVersions get_Versions(int iFlags);
        VSSItem get_Version(object Version);
        IVSSItems Links { get; }
        VSSItem Branch(string Comment, int iFlags);
#if VSS2005
        VSSItem AddWithEncoding(string Local, VSSItemEncoding Encoding, string Comment, int iFlags);
        bool AutoDetectEncoding { get; set; }
        VSSItemEncoding Encoding { get; set; }
        int CRC { get; }
        int Size { get; }
        bool IsPinned { get; }
        IVSSVersion VSSVersion { get; }
#endif
    }

    public interface VSSItem : IVSSItem
    {
    }

    public interface IVSSItems : IEnumerable
    {
        int Count { get; }
        /// <summary>1-based index or item name.</summary>
        VSSItem this[object sItem] { get; }
    }

    public interface IVSSVersions : IEnumerable
    {
        int Count { get; }
    }

    public interface IVSSVersion
    {
        string Username { get; }
        int VersionNumber { get; }
        string Action { get; }
        DateTime Date { get; }
        string Comment { get; }
        string Label { get; }
        string LabelComment { get; }
        VSSItem VSSItem { get; }
    }

    public interface VSSVersion : IVSSVersion
    {
    }

#if VSS2005
    public interface IVSSVersionOld
    {
        string Username { get; }
        int VersionNumber { get; }
        string Action { get; }
        DateTime Date { get; }
        string Comment { get; }
        string Label { get; }
        VSSItem VSSItem { get; }
    }
#endif

    public interface IVSSCheckouts : IEnumerable
    {
        int Count { get; }
        /// <summary>1-based index or user name.</summary>
        IVSSCheckout this[object sItem] { get; }
    }

    public interface IVSSCheckout
    {
        string Username { get; }
        DateTime Date { get; }
        string LocalSpec { get; }
        string Machine { get; }
        string Project { get; }
        string Comment { get; }
        int VersionNumber { get; }
    }

    public interface IVSSUser
    {
        string Name { get; }
        string Password { set; }
        int get_ProjectRights(string Project);
    }
}
