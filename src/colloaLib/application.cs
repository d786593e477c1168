using System.Runtime.InteropServices;

namespace colloaLib {
    /// <summary>
    /// The engine's coclass: new application() makes the class its CoClass names.
    /// </summary>
    [ComImport]
        [Guid("B0D6F3A1-5C2E-4E37-9A41-3D2C6E0F7A10")]
        [CoClass(typeof(stubs.application))]
        public interface application : Icolloa_application {
    }
}
