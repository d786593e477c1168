// Stand-in for Word, a host program that can't run here: opens a .docx (a zip of XML) and gives
// its text, a paragraph a line ended by \r as Word's Range.Text does.
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Microsoft.Office.Interop.Word;

namespace stubs
{
    public class WordApplication : Microsoft.Office.Interop.Word.Application, Documents
    {
        public Documents Documents { get { return this; } }
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }

        /// <summary>
        /// Only the FileName argument is used and only a .docx's document part is read, whereas
        /// Word honours the other arguments and opens its other formats too.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles, ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument, ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            XmlDocument xml = new XmlDocument();
            using (ZipArchive zip = new ZipArchive(File.OpenRead((string)FileName)))
            using (Stream part = zip.GetEntry("word/document.xml").Open())
                xml.Load(part);
            StringBuilder text = new StringBuilder();
            foreach (XmlElement paragraph in xml.GetElementsByTagName("p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main"))
            {
                foreach (XmlElement run in paragraph.GetElementsByTagName("t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main")) text.Append(run.InnerText);
                text.Append('\r');
            }
            return new WordDocument { Text = text.ToString() };
        }
    }

    public class WordDocument : Document, Range
    {
        public string Text { get; set; }
        public Range Content { get { return this; } }
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }
    }
}
