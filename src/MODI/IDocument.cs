/*
 * COM interface to an OCR document. Create loads an image file, OCR recognizes the text in its
 * Images, and Close releases the document, saving changes only when asked to.
 */
using System.Runtime.InteropServices;

namespace MODI;

[ComImport]
[Guid("D4073843-A58A-469A-A8E2-CFF3FF77EE4E")]
[TypeIdentifier]
public interface IDocument
{
	[DispId(3)]
	void Close([In] bool SaveChanges = false);

	Images Images
	{
		[DispId(5)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[DispId(8)]
	void Create([MarshalAs(UnmanagedType.BStr)] [In] [Optional] [DefaultParameterValue("")] string FileOpen);

	/// <summary>
	/// By default it recognizes text in the system language and lets the engine rotate and
	/// straighten the image first.
	/// </summary>
	[DispId(10)]
	void OCR(
		[In] [Optional] [DefaultParameterValue(MiLANGUAGES.miLANG_SYSDEFAULT)]
		MiLANGUAGES LangId,
		[In] [Optional] [DefaultParameterValue(true)]
		bool OCROrientImage,
		[In] [Optional] [DefaultParameterValue(true)]
		bool OCRStraightenImage);
}
