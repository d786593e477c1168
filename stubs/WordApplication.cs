// Stand-in for Word, a host program that can't run here.
using System;
using Microsoft.Office.Interop.Word;

namespace stubs
{
    public class WordApplication : Microsoft.Office.Interop.Word.Application
    {
        public Documents Documents { get { throw new NotImplementedException("Word documents"); } }
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }
    }
}
