/*
 * Exposes source-control interop constants as .NET enums: option flags for operations, item kinds,
 * access rights and file encodings. The option flags pack related choices into small bit groups,
 * so one value can carry several independent options.
 */
namespace ClassicService {
    using System;


    [Flags()]
    public enum VSStoSOSFlags {

        VSSFLAG_NONE = 0,

        VSSFLAG_USERRONO = 1,

        VSSFLAG_USERROYES = 2,

        VSSFLAG_TIMENOW = 4,

        VSSFLAG_TIMEMOD = 8,

        /// <summary>
        /// 12 is TIMENOW|TIMEMOD, so HasFlag(VSSFLAG_TIMENOW) also succeeds on this value; read the
        /// group by masking with 12 and comparing for equality.
        /// </summary>
        VSSFLAG_TIMEUPD = 12,

        VSSFLAG_EOLCR = 16,

        VSSFLAG_EOLLF = 32,

        VSSFLAG_EOLCRLF = 48,

        VSSFLAG_REPASK = 64,

        VSSFLAG_REPREPLACE = 128,

        VSSFLAG_REPSKIP = 192,

        VSSFLAG_REPMERGE = 256,

        VSSFLAG_CMPFULL = 512,

        VSSFLAG_CMPTIME = 1024,

        VSSFLAG_CMPCHKSUM = 1536,

        VSSFLAG_CMPFAIL = 2048,

        VSSFLAG_RECURSNO = 4096,

        VSSFLAG_RECURSYES = 8192,

        VSSFLAG_FORCEDIRNO = 16384,

        VSSFLAG_FORCEDIRYES = 32768,

        VSSFLAG_KEEPNO = 65536,

        VSSFLAG_KEEPYES = 131072,

        VSSFLAG_DELNO = 262144,

        VSSFLAG_DELYES = 524288,

        VSSFLAG_DELNOREPLACE = 786432,

        VSSFLAG_BINTEST = 1048576,

        VSSFLAG_BINBINARY = 2097152,

        VSSFLAG_BINTEXT = 3145728,

        VSSFLAG_DELTAYES = 4194304,

        VSSFLAG_DELTANO = 8388608,

        VSSFLAG_UPDASK = 16777216,

        VSSFLAG_UPDUPDATE = 33554432,

        VSSFLAG_UPDUNCH = 50331648,

        VSSFLAG_GETYES = 67108864,

        VSSFLAG_GETNO = 134217728,

        VSSFLAG_CHKEXCLUSIVEYES = 268435456,

        VSSFLAG_CHKEXCLUSIVENO = 536870912,

        VSSFLAG_HISTIGNOREFILES = 1073741824,
    }


    public enum VSStoSOSItemType {
        VSSITEM_PROJECT = 0,
        VSSITEM_FILE = 1,
        VSSITEM_INDETERMINATE = 64,
    }

    [Flags()]
    public enum VSStoSOSRights {
        VSSRIGHTS_NONE = 0,
        VSSRIGHTS_READ = 1,
        VSSRIGHTS_CHKUPD = 2,
        VSSRIGHTS_ADDRENREM = 4,
        VSSRIGHTS_DESTROY = 8,
        /// <summary>
        /// 15 is READ|CHKUPD|ADDRENREM|DESTROY; INHERITED (16) lies outside that mask.
        /// </summary>
        VSSRIGHTS_ALL = 15,
        VSSRIGHTS_INHERITED = 16,
        VSSRIGHTS_INDETERMINATE = 64,
    }

    [Flags()]
    public enum VssToSOSEncoding {

        /// <summary>
        /// These values are consecutive numbers, not separate bits: UTF8 (3) has the same bits as
        /// BINARY|ANSI, so compare with equality rather than HasFlag.
        /// </summary>
        VSSENCODING_AUTODETECT = 0,

        VSSENCODING_BINARY = 1,

        VSSENCODING_ANSI = 2,

        VSSENCODING_UNICODE_UTF8 = 3,

        VSSENCODING_UNICODE = 4,

        VSSENCODING_UNICODE_BIG_ENDIAN = 5,
    }
}
