/*
 * Locking modes passed to Recordset.Open; adLockUnspecified (-1) is the default that
 * _Recordset.Open declares.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("0000051D-0000-0010-8000-00AA006D2EA4")]
[TypeIdentifier("2a75196c-d9eb-4129-b803-931327f72d5c", "ADODB.LockTypeEnum")]
public enum LockTypeEnum
{
	adLockUnspecified = -1,
	adLockReadOnly = 1,
	adLockPessimistic = 2,
	adLockOptimistic = 3,
	adLockBatchOptimistic = 4
}
