using System.Runtime.InteropServices;

namespace Quariza.ContentTools
{
    internal static partial class RecFolder
    {
        private static partial class WinPicker
        {
            // The system's file open window (CLSID_FileOpenDialog); Pick casts it to IFileDialog.
            [ComImport]
            [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
            internal class FileOpenDialogCom { }
        }
    }
}
