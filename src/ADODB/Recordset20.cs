/*
 * An empty ADO interface, matched by its GUID for COM type equivalence.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("0000054F-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[TypeIdentifier]
public interface Recordset20
{
}
