/*
 * A span of a Word document; its Text is the default member, at dispatch id 0.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

[ComImport]
[Guid("0002095E-0000-0000-C000-000000000046")]
[TypeIdentifier]
public interface Range
{
	string Text
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}
}
