/*
 * Selects where an ADO connection or recordset keeps its cursor; adUseClientBatch shares the value
 * 3 with adUseClient.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("0000052F-0000-0010-8000-00AA006D2EA4")]
[TypeIdentifier("2a75196c-d9eb-4129-b803-931327f72d5c", "ADODB.CursorLocationEnum")]
public enum CursorLocationEnum
{
	adUseNone = 1,
	adUseServer = 2,
	adUseClient = 3,
	adUseClientBatch = 3
}
