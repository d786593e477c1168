// Stand-in for MODI's OCR document, handing the reading to Debian's tesseract-ocr.
using System;
using System.Diagnostics;
using MODI;

namespace stubs
{
    public class ModiDocument : MODI.Document, Images, Image, Layout
    {
        string file;
        public Images Images { get { return this; } }
        public int Count { get { return Text == null ? 0 : 1; } }
        public Image this[int Index] { get { return this; } }
        public Layout Layout { get { return this; } }
        public string Text { get; private set; }

        public void Create(string FileOpen = "") { file = FileOpen.Replace('\\', '/'); }

        /// <summary>
        /// The orient and straighten flags are ignored here, unlike MODI, and any language but
        /// simplified Chinese, German or French is read as English.
        /// </summary>
        public void OCR(MiLANGUAGES LangId = MiLANGUAGES.miLANG_SYSDEFAULT, bool OCROrientImage = true, bool OCRStraightenImage = true)
        {
            string language = LangId == MiLANGUAGES.miLANG_CHINESE_SIMPLIFIED ? "chi_sim" : LangId == MiLANGUAGES.miLANG_GERMAN ? "deu" : LangId == MiLANGUAGES.miLANG_FRENCH ? "fra" : "eng";
            ProcessStartInfo start = new ProcessStartInfo("tesseract", "\"" + file + "\" stdout -l " + language) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process tesseract = Process.Start(start))
            {
                Text = tesseract.StandardOutput.ReadToEnd().Trim();
                string error = tesseract.StandardError.ReadToEnd();
                tesseract.WaitForExit();
                if (tesseract.ExitCode != 0) throw new Exception("OCR failed: " + error.Trim());
            }
        }

        public void Close(bool SaveChanges = false) { }
    }
}
