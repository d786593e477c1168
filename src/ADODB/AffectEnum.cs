/*
 * Values that tell ADO record operations such as Delete, UpdateBatch and CancelBatch which records
 * they affect.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000543-0000-0010-8000-00AA006D2EA4")]
[TypeIdentifier("2a75196c-d9eb-4129-b803-931327f72d5c", "ADODB.AffectEnum")]
public enum AffectEnum
{
	adAffectCurrent = 1,
	adAffectGroup = 2,
	adAffectAll = 3,
	adAffectAllChapters = 4
}
