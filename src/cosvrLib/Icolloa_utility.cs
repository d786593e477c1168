/*
 * Utility interface: settings read and written through a string indexer, decrypt taking a value
 * and an int level, and now returning a string.
 */
using System;
using System.Runtime.InteropServices;

namespace cosvrLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("8B2E4F17-3C6A-4D90-A5B8-1F7D2E9C4B43")]
        public interface Icolloa_utility {
        /// <summary>
        /// Settings by name; an unknown name reads as "".
        /// </summary>
        dynamic this[[In, MarshalAs(UnmanagedType.BStr)] string name] { [DispId(0)] get; [DispId(0)] set; }

        [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string decrypt([In, MarshalAs(UnmanagedType.BStr)] string value, [In] int level);

        [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            string now();
    }
}
