/*
 * The signed-in user: uid and name identify them, checkRightObject and isRoleOf answer permission
 * questions as ints, set_profile stores a value by name, and the indexer reads fields.
 */
using System;
using System.Runtime.InteropServices;

namespace couserLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("E85A2C96-4B1D-4F3A-9C7E-3A6B1D0F8E09")]
        public interface Icolloa_user {
        int uid { [DispId(1)] get; }

        string name { [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Greater than 0 when the right is granted.
        /// </summary>
        [DispId(3)]
            int checkRightObject([In, MarshalAs(UnmanagedType.BStr)] string type, [In] int sid, [In] int right);

        /// <summary>
        /// All the roles to test are passed together in one string.
        /// </summary>
        [DispId(4)]
            int isRoleOf([In, MarshalAs(UnmanagedType.BStr)] string roles);

        [DispId(5)]
            void set_profile([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] object value);

        /// <summary>
        /// The user's fields by name.
        /// </summary>
        dynamic this[[In, MarshalAs(UnmanagedType.BStr)] string name] { [DispId(0)] get; }
    }
}
