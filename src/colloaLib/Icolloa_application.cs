/*
 * The engine's application object. load takes a path and a cluster name, unload takes a reserved
 * string, and each newSession call returns an Icolloa_session. Named objects come back as dynamic,
 * so any member used on them binds at run time.
 */
using System;
using System.Runtime.InteropServices;

namespace colloaLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("3E8C1B52-7A9D-4F06-B1E4-2C5A8D9F0B21")]
        public interface Icolloa_application {
        [DispId(1)]
            void load([In, MarshalAs(UnmanagedType.BStr)] string path, [In, MarshalAs(UnmanagedType.BStr)] string cluster);

        [DispId(2)]
            void unload([In, MarshalAs(UnmanagedType.BStr)] string reserved);

        [DispId(3)]
            [return: MarshalAs(UnmanagedType.Interface)]
            Icolloa_session newSession();

        string path { [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// The named objects (utility, dbs, sessions, form), also reached as objects[name].
        /// </summary>
        [DispId(5)]
            [return: MarshalAs(UnmanagedType.Struct)]
            dynamic get_objects([In, MarshalAs(UnmanagedType.BStr)] string name);

        dynamic objects { [DispId(6)] get; }

        /// <summary>
        /// Dispatch id 0 makes this the default member, so application[name] reads a named object
        /// directly.
        /// </summary>
        dynamic this[[In, MarshalAs(UnmanagedType.BStr)] string name] { [DispId(0)] get; }
    }
}
