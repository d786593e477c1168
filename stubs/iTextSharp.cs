// Stand-in for iTextSharp's PDF reader and text extraction, handing the work to PdfPig.
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        public readonly PdfDocument Document;
        public PdfReader(string file) { Document = PdfDocument.Open(file); }
        public int NumberOfPages { get { return Document.NumberOfPages; } }
        public void Close() { Document.Dispose(); }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public interface ITextExtractionStrategy { }
    public class SimpleTextExtractionStrategy : ITextExtractionStrategy { }

    public static class PdfTextExtractor
    {
        /// <summary>
        /// The page's text in the order it is drawn, one line a line.
        /// </summary>
        public static string GetTextFromPage(PdfReader reader, int page, ITextExtractionStrategy strategy)
        {
            return ContentOrderTextExtractor.GetText(reader.Document.GetPage(page));
        }
    }
}
