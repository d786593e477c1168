/*
 * PowerPoint application interface that declares only Quit, at dispatch id 2021.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint;

[ComImport]
[Guid("91493442-5A91-11CF-8700-00AA0060263B")]
[TypeIdentifier]
public interface Application
{
	[DispId(2021)]
	void Quit();
}
