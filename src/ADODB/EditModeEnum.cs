/*
 * Edit state of the current ADO record; workflowBatch compares it with adEditAdd to tell whether
 * the record was just added.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000526-0000-0010-8000-00AA006D2EA4")]
[TypeIdentifier("2a75196c-d9eb-4129-b803-931327f72d5c", "ADODB.EditModeEnum")]
public enum EditModeEnum
{
	adEditNone = 0,
	adEditInProgress = 1,
	adEditAdd = 2,
	adEditDelete = 4
}
