/*
 * COM document interface; new Document() creates the stubs.ModiDocument class it names.
 */
using System.Runtime.InteropServices;

namespace MODI;

[ComImport]
[Guid("D4073843-A58A-469A-A8E2-CFF3FF77EE4E")]
[CoClass(typeof(stubs.ModiDocument))]
public interface Document : IDocument
{
}
