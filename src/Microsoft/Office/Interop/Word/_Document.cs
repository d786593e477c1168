/*
 * The document members used here: Content gives the whole text as a Range, and Close takes three
 * optional by-reference arguments.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

[ComImport]
[Guid("0002096B-0000-0000-C000-000000000046")]
[TypeIdentifier]
public interface _Document
{
	Range Content
	{
		[DispId(1111)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[DispId(1105)]
	void Close([In] [Optional] ref object SaveChanges, [In] [Optional] ref object OriginalFormat, [In] [Optional] ref object RouteDocument);
}
