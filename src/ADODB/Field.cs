/*
 * COM view of one column of the current ADO record, with its name, declared type, actual size and
 * value. Value is the default member at dispatch id 0, so a late-bound caller that reads a field
 * without naming a member gets Value, passed as a VARIANT.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000569-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[TypeIdentifier]
[DefaultMember("Value")]
public interface Field : Field20, _ADO
{
	new int ActualSize
	{
		[DispId(1109)]
		get;
	}

	new string Name
	{
		[DispId(1100)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}

	new DataTypeEnum Type
	{
		[DispId(1102)]
		get;
		[DispId(1102)]
		[param: In]
		set;
	}

	[DispId(0)]
	new dynamic Value
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.Struct)]
		get;
		[DispId(0)]
		[param: In]
		[param: MarshalAs(UnmanagedType.Struct)]
		set;
	}

	/// <summary>
	/// Read-only; it holds the field's value as it was before edits made to the current record.
	/// </summary>
	new object OriginalValue
	{
		[DispId(1104)]
		[return: MarshalAs(UnmanagedType.Struct)]
		get;
	}
}
