/*
 * Declares a COM interface, matched by GUID through type equivalence, whose three dispatch calls
 * take a uid list or a uid plus optional arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace couserLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("F6A0CA0E-22D9-4484-A1DF-6B0401A132D0")]
        public interface Icolloa_sessions {
        [DispId(4)]
            void notifyX(
                [In, MarshalAs(UnmanagedType.BStr)] string uidList, 
                [Optional, In, MarshalAs(UnmanagedType.BStr)] string message,
                [Optional, In] int count
            );

        [DispId(5)]
            void notifyXreset(
                [In] int uid, 
                [Optional, In] int count
            );

        /// <summary>
        /// pMessage is in/out, so a string may come back through it besides the int result.
        /// </summary>
        [DispId(6)]
            int notifyXcount(
                [In] int uid,
                [Optional, In, Out, MarshalAs(UnmanagedType.BStr)] ref string pMessage
            );
    }
}
