/*
 * Word document interface that adds nothing to _Document's Content and Close.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

[ComImport]
[Guid("00020906-0000-0000-C000-000000000046")]
[TypeIdentifier]
public interface Document : _Document
{
}
