/*
 * Catalogue interface keyed by integer sids. getSidByName and getStypeBySid go from a name to a
 * sid and from a sid to its stype. getView, getView2, getItem and getFinder all return their
 * output as strings. viewType and pageRows can be read and set on the catalogue object between
 * calls.
 */
using System;
using System.Runtime.InteropServices;

namespace comvcLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("2B7E9D43-8F1C-4A62-9C3B-6D0E4F8A1B87")]
        public interface Icolloa_catalogue {
        /// <summary>
        /// stype, when passed, comes back as the catalogue's stype.
        /// </summary>
        [DispId(1)]
            int getSidByName([In, MarshalAs(UnmanagedType.BStr)] string name, [In, Out, Optional, MarshalAs(UnmanagedType.Struct)] ref object stype);

        /// <summary>
        /// The stype comes back as a COM variant marshalled to object, not as a typed value.
        /// </summary>
        [DispId(2)]
            [return: MarshalAs(UnmanagedType.Struct)]
            object getStypeBySid([In] int sid);

        [DispId(3)]
            int getChildFirst([In] int sid, [In] int reserved);

        /// <summary>
        /// Get and set share dispatch id 4, so a value written here is read back from the same
        /// property.
        /// </summary>
        string viewType { [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(4)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        int pageRows { [DispId(5)] get; [DispId(5)] [param: In] set; }

        /// <summary>
        /// Takes no view type or page size, unlike getView2 at dispatch id 7, which takes both.
        /// </summary>
        [DispId(6)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string getView([In] int sid, [In, MarshalAs(UnmanagedType.BStr)] string parameters);

        /// <summary>
        /// pageRows 0 takes the catalogue's own.
        /// </summary>
        [DispId(7)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string getView2([In] int sid, [In, MarshalAs(UnmanagedType.BStr)] string parameters, [In, MarshalAs(UnmanagedType.BStr)] string viewType, [In, Optional, DefaultParameterValue(0)] int pageRows);

        [DispId(8)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string getItem([In] int sid, [In, MarshalAs(UnmanagedType.BStr)] string objects, [In, MarshalAs(UnmanagedType.BStr)] string parameters);

        /// <summary>
        /// Here pageRows is required, whereas getView2's pageRows is optional and defaults to 0.
        /// </summary>
        [DispId(9)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string getFinder([In] int sid, [In] int sessionSid, [In, MarshalAs(UnmanagedType.BStr)] string criteria, [In, MarshalAs(UnmanagedType.BStr)] string parameters, [In] int pageRows);
    }
}
