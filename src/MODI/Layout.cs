/*
 * The layout's text, passed back as a BSTR and marshalled to a string.
 */
using System.Runtime.InteropServices;

namespace MODI;

[ComImport]
[Guid("7C3E1A9B-4D6F-4B28-8A5E-1F9C3B7D2E03")]
[TypeIdentifier]
public interface Layout
{
	string Text
	{
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}
}
