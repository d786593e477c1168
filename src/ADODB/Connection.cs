/*
 * COM connection interface; new Connection() creates the stubs.AdoConnection class it names.
 */
using System.Runtime.InteropServices;

namespace ADODB;

[Guid("00000514-0000-0010-8000-00AA006D2EA4")]
[ComImport]
[CoClass(typeof(stubs.AdoConnection))]
public interface Connection : _Connection
{
}
