/*
 * Declares a COM workflow interface, matched by GUID through type equivalence. start and startTask
 * take an int and two BSTRs and return an int; every other member takes an int contextId, and the
 * indexer returns the Icolloa_context_wrapper for that contextId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace comvcLib {
    [TypeIdentifier]
        [ComImport]
        [Guid("977B869E-5C12-4580-8CD6-C426FE2493AC")]
        public interface Icolloa_workflow {

        /// <summary>
        /// These DispIds must match the COM type's own for dispatch calls to reach the right
        /// member.
        /// </summary>
        [DispId(1)]
            int start([In] int sid, [In, MarshalAs(UnmanagedType.BStr)] string request, [In, MarshalAs(UnmanagedType.BStr)] string form);

        [DispId(2)]
            int startTask([In] int sid, [In, MarshalAs(UnmanagedType.BStr)] string request, [In, MarshalAs(UnmanagedType.BStr)] string form);

        [DispId(3)]
            void stop([In] int contextId);

        /// <summary>
        /// Same parameters as Icolloa_context_wrapper.onInput plus a leading contextId; the five
        /// VARIANTs are in/out.
        /// </summary>
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.BStr)]
            string onInput([In] int contextId,
                              [In, Out, Optional, MarshalAs ( UnmanagedType.Struct )] ref object pParam1, 
                              [In, Out, Optional, MarshalAs ( UnmanagedType.Struct )] ref object pParam2,
                              [In, Out, Optional, MarshalAs ( UnmanagedType.Struct )] ref object pParam3,
                              [In, Out, Optional, MarshalAs ( UnmanagedType.Struct )] ref object pParam4,
                              [In, Out, Optional, MarshalAs ( UnmanagedType.Struct )] ref object pParam5
            );

        /// <summary>
        /// Unlike onInput, the five optional VARIANTs here are in-only, so nothing comes back
        /// through them.
        /// </summary>
        [DispId(5)]
            void submitInput(
                [In] int contextId,
                [In] int action,
                [In, Optional, MarshalAs(UnmanagedType.Struct)] object param1,
                [In, Optional, MarshalAs(UnmanagedType.Struct)] object param2,
                [In, Optional, MarshalAs(UnmanagedType.Struct)] object param3,
                [In, Optional, MarshalAs(UnmanagedType.Struct)] object param4,
                [In, Optional, MarshalAs(UnmanagedType.Struct)] object param5);

        [DispId(6)]
            int lastAction([In]int contextId, [In] int offset);

        /// <summary>
        /// IndexerName exposes this[contextId] under the member name contextWrapper instead of the
        /// default Item.
        /// </summary>
        [IndexerName("contextWrapper")]
            Icolloa_context_wrapper this[[In] int contextId] {
                 [DispId(7)]
                 [return: MarshalAs(UnmanagedType.Interface)]
                 get;
             }
    }
}
