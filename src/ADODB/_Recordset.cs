/*
 * COM interface of an ADO recordset, the cursor over rows that Open fills from a source through a
 * connection. MoveFirst, MoveNext, MovePrevious and MoveLast shift the current row, and BOF and
 * EOF report when it has left either end. Fields reads the current row's columns and is the
 * default member. AddNew, Delete, UpdateBatch and CancelBatch change rows, with the batch calls
 * acting on pending changes.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000556-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[DefaultMember("Fields")]
[TypeIdentifier]
public interface _Recordset : Recordset21, Recordset20, Recordset15, _ADO
{
	/// <summary>
	/// The getter returns a VARIANT that may hold a connection object or a connection string; the
	/// setter marshals its argument as IDispatch, so it expects an object.
	/// </summary>
	new object ActiveConnection
	{
		[DispId(1001)]
		[return: MarshalAs(UnmanagedType.Struct)]
		get;
		[DispId(1001)]
		[param: In]
		[param: MarshalAs(UnmanagedType.IDispatch)]
		set;
	}

	new bool BOF
	{
		[DispId(1002)]
		get;
	}

	new bool EOF
	{
		[DispId(1006)]
		get;
	}

	new Fields Fields
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	/// <summary>
	/// ADO gives -1 when the cursor cannot report a count, as with forward-only cursors.
	/// </summary>
	new int RecordCount
	{
		[DispId(1010)]
		get;
	}

	[DispId(1012)]
	new void AddNew([MarshalAs(UnmanagedType.Struct)] [In] [Optional] object FieldList,
		[MarshalAs(UnmanagedType.Struct)] [In] [Optional] object Values);

	[DispId(1014)]
	new void Close();

	[DispId(1015)]
	new void Delete([In] AffectEnum AffectRecords = AffectEnum.adAffectCurrent);

	[DispId(1018)]
	new void MoveNext();

	[DispId(1019)]
	new void MovePrevious();

	[DispId(1020)]
	new void MoveFirst();

	[DispId(1021)]
	new void MoveLast();

	[DispId(1022)]
	new void Open([MarshalAs(UnmanagedType.Struct)] [In] [Optional] object Source,
		[MarshalAs(UnmanagedType.Struct)] [In] [Optional] object ActiveConnection,
		[In] CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified,
		[In] LockTypeEnum LockType = LockTypeEnum.adLockUnspecified,
		[In] int Options = -1);

	new EditModeEnum EditMode
	{
		[DispId(1026)]
		get;
	}

	new int Status
	{
		[DispId(1029)]
		get;
	}

	/// <summary>
	/// The default adAffectAll sends every pending change, not just the current record's.
	/// </summary>
	[DispId(1035)]
	new void UpdateBatch([In] AffectEnum AffectRecords = AffectEnum.adAffectAll);

	[DispId(1049)]
	new void CancelBatch([In] AffectEnum AffectRecords = AffectEnum.adAffectAll);
}
