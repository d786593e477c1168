/*
 * Form interface with a single call, getUniqueId, which takes a table and a field name and returns
 * an int.
 */
using System;
using System.Runtime.InteropServices;

namespace cosvrLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("1C9A7E24-6D3B-4F81-B2C5-8A4E0D6F1C54")]
        public interface Icolloa_form {
        [DispId(1)]
            int getUniqueId([In, MarshalAs(UnmanagedType.BStr)] string table, [In, MarshalAs(UnmanagedType.BStr)] string field);
    }
}
