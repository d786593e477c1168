/*
 * Excel application interface that declares only Quit, at dispatch id 302.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

[ComImport]
[Guid("000208D5-0000-0000-C000-000000000046")]
[TypeIdentifier]
public interface Application
{
	[DispId(302)]
	void Quit();
}
