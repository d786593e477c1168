/*
 * An empty ADO interface, matched by its GUID for COM type equivalence.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000512-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[TypeIdentifier]
public interface _Collection
{
}
