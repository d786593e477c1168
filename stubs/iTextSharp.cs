// Stand-in for iTextSharp's PDF reader and text extraction.
using System;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        public PdfReader(string file) { throw new NotImplementedException("PDF text"); }
        public int NumberOfPages { get { return 0; } }
        public void Close() { }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public interface ITextExtractionStrategy { }
    public class SimpleTextExtractionStrategy : ITextExtractionStrategy { }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int page, ITextExtractionStrategy strategy) { throw new NotImplementedException("PDF text"); }
    }
}
