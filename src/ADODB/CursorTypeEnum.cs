/*
 * Cursor kinds passed to Recordset.Open; adOpenUnspecified (-1) is the default that
 * _Recordset.Open declares, so an omitted argument sends -1.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("0000051B-0000-0010-8000-00AA006D2EA4")]
[TypeIdentifier("2a75196c-d9eb-4129-b803-931327f72d5c", "ADODB.CursorTypeEnum")]
public enum CursorTypeEnum
{
	adOpenUnspecified = -1,
	adOpenForwardOnly = 0,
	adOpenKeyset = 1,
	adOpenDynamic = 2,
	adOpenStatic = 3
}
