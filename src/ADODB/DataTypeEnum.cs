/*
 * Type codes that ADO reports in a field's Type property. The low codes match OLE variant type
 * numbers, such as adSmallInt 2 and adBSTR 8. The codes from 128 up describe database column
 * types, such as fixed and variable character, binary and numeric columns.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("0000051F-0000-0010-8000-00AA006D2EA4")]
[TypeIdentifier("2a75196c-d9eb-4129-b803-931327f72d5c", "ADODB.DataTypeEnum")]
public enum DataTypeEnum
{
	adEmpty = 0,
	adTinyInt = 16,
	adSmallInt = 2,
	adInteger = 3,
	adBigInt = 20,
	adUnsignedTinyInt = 17,
	adUnsignedSmallInt = 18,
	adUnsignedInt = 19,
	adUnsignedBigInt = 21,
	adSingle = 4,
	adDouble = 5,
	adCurrency = 6,
	adDecimal = 14,
	adNumeric = 131,
	adBoolean = 11,
	adError = 10,
	adUserDefined = 132,
	adVariant = 12,
	adIDispatch = 9,
	adIUnknown = 13,
	adGUID = 72,
	adDate = 7,
	adDBDate = 133,
	adDBTime = 134,
	adDBTimeStamp = 135,
	adBSTR = 8,
	adChar = 129,
	adVarChar = 200,
	adLongVarChar = 201,
	adWChar = 130,
	adVarWChar = 202,
	adLongVarWChar = 203,
	adBinary = 128,
	adVarBinary = 204,
	adLongVarBinary = 205,
	adChapter = 136,
	adFileTime = 64,
	adPropVariant = 138,
	adVarNumeric = 139,
	/// <summary>
	/// This is a flag bit (0x2000) that is OR-ed with another code to mark an array of that type,
	/// not a type used alone.
	/// </summary>
	adArray = 8192
}
