/*
 * Declares a COM interface, matched by GUID through type equivalence, whose messageX passes
 * session as IDispatch, an int and a BSTR.
 */
using System;
using System.Runtime.InteropServices;

namespace coworkLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("F9E0A008-1331-42A2-8C1E-48DAE30E156E")]
        public interface Icolloa_taskflow {

        [DispId(5)]
            void messageX([In, MarshalAs(UnmanagedType.IDispatch)] object session, int taskSid, [MarshalAs(UnmanagedType.BStr)] string messageToAppend);
    }
}
