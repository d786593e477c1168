using System;
using System.Runtime.InteropServices;

namespace colloaLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("6A1F2D93-0B4C-4E58-8D7A-9E3B5C1F2A32")]
        public interface Icolloa_session {
        /// <summary>
        /// sql, when given, finds the user instead of the password.
        /// </summary>
        [DispId(1)]
            void open([In, MarshalAs(UnmanagedType.BStr)] string nameLogin, [In, MarshalAs(UnmanagedType.BStr)] string password, [In, MarshalAs(UnmanagedType.BStr)] string sql);

        [DispId(2)]
            void close([In] int reserved);

        int sid { [DispId(3)] get; }

        string user { [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(5)]
            [return: MarshalAs(UnmanagedType.Struct)]
            dynamic get_variable([In, MarshalAs(UnmanagedType.BStr)] string name);

        [DispId(6)]
            void set_variable([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] object value);

        /// <summary>
        /// The session's objects (catalogue, workflow, user, dbs, utility, script, service, form,
        /// im) by name; any other name is a variable.
        /// </summary>
        dynamic this[[In, MarshalAs(UnmanagedType.BStr)] string name] { [DispId(0)] get; [DispId(0)] set; }
    }
}
