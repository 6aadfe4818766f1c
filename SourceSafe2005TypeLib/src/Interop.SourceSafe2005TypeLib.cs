/*
 * Declares a managed class that stands in for a registered COM version object and holds no managed
 * state. Each property is an extern getter marked InternalCall, so the runtime forwards every read
 * to the COM object instead of running managed code. The getters come in two sets: explicit
 * IVSSVersionOld implementations and public virtual ones. Only the public set has LabelComment.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
namespace SourceSafe2005TypeLib {
    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so callers must reach members
    /// through the implemented interfaces. ComImport makes the runtime create the object from the
    /// registered COM class with this GUID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("783CD4EC-9D54-11CF-B8EE-00608CC9A71F"), ComImport]
    [SuppressUnmanagedCodeSecurity]
    public class VSSVersionClass : IVSSVersion, VSSVersion, IVSSVersionOld {
        /// <summary>
        /// This explicit implementation is reachable only through an IVSSVersionOld reference, so
        /// it can share its name with the public Username below without a clash. BStr marshaling
        /// turns the returned COM BSTR into a managed string.
        /// </summary>
        extern string IVSSVersionOld.Username {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        extern int IVSSVersionOld.VersionNumber {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        extern string IVSSVersionOld.Action {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        /// <summary>
        /// With no MarshalAs attribute, DateTime uses the default COM interop conversion from an
        /// OLE Automation DATE.
        /// </summary>
        extern DateTime IVSSVersionOld.Date {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        extern string IVSSVersionOld.Comment {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        extern string IVSSVersionOld.Label {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        /// <summary>
        /// Interface marshaling wraps the returned COM pointer as a VSSItem reference.
        /// </summary>
        extern VSSItem IVSSVersionOld.VSSItem {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        // IVSSVersion / VSSVersion members, in the same forward-to-COM style (never called under Mono).
        public virtual extern string Username {
            // These public virtual getters are callable directly on the class, unlike the explicit
            // set above.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        public virtual extern int VersionNumber {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        public virtual extern string Action {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        public virtual extern DateTime Date {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        public virtual extern string Comment {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        public virtual extern string Label {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        /// <summary>
        /// No IVSSVersionOld counterpart is declared in this class, so this value is reachable only
        /// through the public set.
        /// </summary>
        public virtual extern string LabelComment {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        public virtual extern VSSItem VSSItem {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
