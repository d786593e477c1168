/*
 * Script interface. evalStringByRs fills a script from a recordset's current row, eval runs code
 * and returns its result as an object, and addCode hands over code without returning anything.
 */
using System;
using System.Runtime.InteropServices;

namespace comvcLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("9D4C1F85-3A7B-4E29-8B6D-2F5A0C9E7D98")]
        public interface Icolloa_script {
        /// <summary>
        /// Fills the script's [!field] marks from the current row and evaluates what it holds.
        /// </summary>
        [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string evalStringByRs([In, MarshalAs(UnmanagedType.Interface)] ADODB.Recordset rs, [In, MarshalAs(UnmanagedType.BStr)] string script, [In] int reserved1, [In] int reserved2, [In, MarshalAs(UnmanagedType.Struct)] object request);

        /// <summary>
        /// request is optional here, but it is a required argument of evalStringByRs.
        /// </summary>
        [DispId(2)]
            [return: MarshalAs(UnmanagedType.Struct)]
            object eval([In, MarshalAs(UnmanagedType.BStr)] string code, [In, Optional, MarshalAs(UnmanagedType.Struct)] object request);

        [DispId(3)]
            void addCode([In, MarshalAs(UnmanagedType.BStr)] string code);
    }
}
