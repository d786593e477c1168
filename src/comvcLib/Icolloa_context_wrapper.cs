/*
 * Declares a COM interface, matched by GUID through type equivalence, with a BSTR-returning
 * onInput that takes five optional by-reference VARIANTs, plus read-only totalInputs and
 * fullRequest properties.
 */
using System;
using System.Runtime.InteropServices;

namespace comvcLib {
    [ TypeIdentifier ]
        [ ComImport ]
        [ Guid ( "72F52B08-2FB7-4E78-9788-5F0898D65650" ) ]
        public interface Icolloa_context_wrapper {

		/// <summary>
		/// No DispIds are set here, so declaration order fixes the vtable slots, and the callee may
		/// overwrite any of the five VARIANTs.
		/// </summary>
		[return: MarshalAs(UnmanagedType.BStr)]
            		string onInput (
			[ In, Out, Optional, MarshalAs ( UnmanagedType.Struct ) ] ref Object pParam1, 
			[ In, Out, Optional, MarshalAs ( UnmanagedType.Struct ) ] ref Object pParam2,
			[ In, Out, Optional, MarshalAs ( UnmanagedType.Struct ) ] ref Object pParam3,
			[ In, Out, Optional, MarshalAs ( UnmanagedType.Struct ) ] ref Object pParam4,
			[ In, Out, Optional, MarshalAs ( UnmanagedType.Struct ) ] ref Object pParam5 );

            int totalInputs { get; }

            string fullRequest { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
