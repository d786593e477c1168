using System;
using System.Runtime.InteropServices;

namespace cosvrLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("D47B3A61-2E8C-4B95-9F06-5C1A7E3D2B65")]
        public interface Icolloa_im {
        /// <summary>
        /// One page of a group's messages; pages comes back as the number of pages.
        /// </summary>
        [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string getHistory([In] int uid, [In] int stype, [In] int groupSid, [In] int page, [In, Out] ref int pages);
    }
}
