/*
 * Word application interface. new Application() creates the stubs.WordApplication class, Documents
 * opens files, and Quit's three arguments are optional and passed by reference.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

[ComImport]
[Guid("00020970-0000-0000-C000-000000000046")]
[CoClass(typeof(stubs.WordApplication))]
public interface Application
{
	Documents Documents
	{
		[DispId(6)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[DispId(1105)]
	void Quit([In] [Optional] ref object SaveChanges, [In] [Optional] ref object OriginalFormat, [In] [Optional] ref object RouteDocument);
}
