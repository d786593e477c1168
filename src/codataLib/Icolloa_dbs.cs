using System;
using System.Runtime.InteropServices;

namespace codataLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("5F3D8C72-9A1E-4C26-B7D4-0E6B2A8F3C76")]
        public interface Icolloa_dbs {
        [DispId(1)]
            [return: MarshalAs(UnmanagedType.Struct)]
            dynamic executeScalar([In, MarshalAs(UnmanagedType.BStr)] string sql, [In, Out, Optional, MarshalAs(UnmanagedType.Struct)] ref object reserved);

        /// <summary>
        /// The same call without its optional argument, for callers bound at run time.
        /// </summary>
        [DispId(1)]
            [return: MarshalAs(UnmanagedType.Struct)]
            dynamic executeScalar([In, MarshalAs(UnmanagedType.BStr)] string sql);

        [DispId(2)]
            int executeNonQuery([In, MarshalAs(UnmanagedType.BStr)] string sql);

        [DispId(4)]
            [return: MarshalAs(UnmanagedType.Interface)]
            ADODB.Recordset executeReadQuery([In, MarshalAs(UnmanagedType.BStr)] string sql);

        [DispId(2)]
            int executeNonQuery([In, MarshalAs(UnmanagedType.BStr)] string sql, [In, Out, Optional, MarshalAs(UnmanagedType.Struct)] ref object reserved);

        /// <summary>
        /// A forward read of the rows.
        /// </summary>
        [DispId(3)]
            [return: MarshalAs(UnmanagedType.Interface)]
            ADODB.Recordset executeReader([In, MarshalAs(UnmanagedType.BStr)] string sql, [In, Out, Optional, MarshalAs(UnmanagedType.Struct)] ref object reserved);

        [DispId(4)]
            [return: MarshalAs(UnmanagedType.Interface)]
            ADODB.Recordset executeReadQuery([In, MarshalAs(UnmanagedType.BStr)] string sql, [In, Out, Optional, MarshalAs(UnmanagedType.Struct)] ref object reserved);

        /// <summary>
        /// Rows that can be changed and written back with updateRecordset.
        /// </summary>
        [DispId(5)]
            [return: MarshalAs(UnmanagedType.Interface)]
            ADODB.Recordset executeQuery([In, MarshalAs(UnmanagedType.BStr)] string sql, [In, Out, Optional, MarshalAs(UnmanagedType.Struct)] ref object reserved);

        [DispId(6)]
            int updateRecordset([In, MarshalAs(UnmanagedType.Interface)] ADODB.Recordset rs, [In] int reserved);

        /// <summary>
        /// The first column of every row, each row's value followed by separator.
        /// </summary>
        [DispId(7)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string getList([In, MarshalAs(UnmanagedType.BStr)] string sql, [In, MarshalAs(UnmanagedType.BStr)] string prefix, [In, MarshalAs(UnmanagedType.BStr)] string separator);
    }
}
