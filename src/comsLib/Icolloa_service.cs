/*
 * Declares a COM interface, matched to its COM type by GUID through type equivalence; eval sends
 * two strings as BSTRs and two optional arguments as VARIANTs, and its VARIANT result comes back
 * as object.
 */
using System;
using System.Runtime.InteropServices;

namespace comsLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("6D3F4041-9432-4D7A-BFCE-E532563BEACF")]
        public interface Icolloa_service {
        [DispId(2)]
            [return: MarshalAs(UnmanagedType.Struct)]
            object eval(
                [In, MarshalAs(UnmanagedType.BStr)] string package,
                [In, MarshalAs(UnmanagedType.BStr)] string expression,
                [Optional, In, MarshalAs(UnmanagedType.Struct)] object context,
                [Optional, In, MarshalAs(UnmanagedType.Struct)] object reserved
            );
    }
}
