/*
 * Collection of a recordset's Field objects. The default indexer takes a VARIANT index, so either
 * a position or a column name selects a field.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000564-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[TypeIdentifier]
public interface Fields : Fields20, Fields15, _Collection, IEnumerable
{
	new int Count
	{
		[DispId(1)]
		get;
	}

	[DispId(0)]
	Field this[
		[MarshalAs(UnmanagedType.Struct)] [In]
		object Index]
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}
}
