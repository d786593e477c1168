/*
 * Word's document collection, which declares only Open, at dispatch id 19. Every argument after
 * FileName is optional. On this COM interface C# lets a caller leave them out, and leave out the
 * ref keyword too, so a file opens from its name alone. The Document it returns gives its text
 * through Content.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

[ComImport]
[Guid("0002096C-0000-0000-C000-000000000046")]
[TypeIdentifier]
public interface Documents
{
	[DispId(19)]
	[return: MarshalAs(UnmanagedType.Interface)]
	Document Open([In] ref object FileName, [In] [Optional] ref object ConfirmConversions, [In] [Optional] ref object ReadOnly,
		[In] [Optional] ref object AddToRecentFiles, [In] [Optional] ref object PasswordDocument, [In] [Optional] ref object PasswordTemplate,
		[In] [Optional] ref object Revert, [In] [Optional] ref object WritePasswordDocument, [In] [Optional] ref object WritePasswordTemplate,
		[In] [Optional] ref object Format, [In] [Optional] ref object Encoding, [In] [Optional] ref object Visible,
		[In] [Optional] ref object OpenAndRepair, [In] [Optional] ref object DocumentDirection, [In] [Optional] ref object NoEncodingDialog,
		[In] [Optional] ref object XMLTransform);
}
