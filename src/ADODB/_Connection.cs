/*
 * COM interface of an ADO connection. A caller sets ConnectionString or Provider and
 * CursorLocation, calls Open, then uses the connection for recordsets or OpenSchema, and calls
 * Close at the end. ConnectionString is the default member at dispatch id 0, so reading the object
 * late-bound without a member name yields that string.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000550-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[DefaultMember("ConnectionString")]
[TypeIdentifier]
public interface _Connection : Connection15, _ADO
{
	new string ConnectionString
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
		[DispId(0)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
	}

	[DispId(5)]
	new void Close();

	/// <summary>
	/// Every argument is optional, so a caller can pass credentials here or rely on what
	/// ConnectionString already holds.
	/// </summary>
	[DispId(10)]
	new void Open(
		[MarshalAs(UnmanagedType.BStr)] [In] [Optional] [DefaultParameterValue("")]
		string ConnectionString,
		[MarshalAs(UnmanagedType.BStr)] [In] [Optional] [DefaultParameterValue("")]
		string UserID,
		[MarshalAs(UnmanagedType.BStr)] [In] [Optional] [DefaultParameterValue("")]
		string Password,
		[In] [Optional] [DefaultParameterValue(-1)]
		int Options);

	new CursorLocationEnum CursorLocation
	{
		[DispId(15)]
		get;
		[DispId(15)]
		[param: In]
		set;
	}

	[DispId(17)]
	new string Provider
	{
		[DispId(17)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
		[DispId(17)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
	}

	/// <summary>
	/// Returns a new Recordset of catalog information for the chosen schema; Restrictions, when
	/// given, is usually an array of filter values with one entry per restriction column.
	/// </summary>
	[DispId(19)]
	[return: MarshalAs(UnmanagedType.Interface)]
	new Recordset OpenSchema([In] SchemaEnum Schema,
		[MarshalAs(UnmanagedType.Struct)] [In] [Optional]
		object Restrictions,
		[MarshalAs(UnmanagedType.Struct)] [In] [Optional]
		object SchemaID);
}
