/*
 * Image collection: Count, plus an indexer at dispatch id 0, the default member, returning one
 * Image.
 */
using System.Runtime.InteropServices;

namespace MODI;

[ComImport]
[Guid("FA554AF7-3F4B-4B7B-A3E4-2E3F9A1B5C01")]
[TypeIdentifier]
public interface Images
{
	int Count
	{
		[DispId(1)]
		get;
	}

	Image this[int Index]
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}
}
