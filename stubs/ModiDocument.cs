// Stand-in for MODI's OCR document.
using System;
using MODI;

namespace stubs
{
    public class ModiDocument : MODI.Document
    {
        public Images Images { get { throw new NotImplementedException("OCR"); } }
        public void Create(string FileOpen = "") { throw new NotImplementedException("OCR"); }
        public void OCR(MiLANGUAGES LangId = MiLANGUAGES.miLANG_SYSDEFAULT, bool OCROrientImage = true, bool OCRStraightenImage = true) { }
        public void Close(bool SaveChanges = false) { }
    }
}
