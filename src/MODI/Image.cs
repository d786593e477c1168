/*
 * One image of a document, whose Layout at dispatch id 4 holds its Text.
 */
using System.Runtime.InteropServices;

namespace MODI;

[ComImport]
[Guid("2A6F0B4C-8E1D-4F3A-9B7C-5D2E6A1F3C02")]
[TypeIdentifier]
public interface Image
{
	Layout Layout
	{
		[DispId(4)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}
}
