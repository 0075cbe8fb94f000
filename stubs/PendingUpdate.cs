// Temporary: holds Update.LogFileRef for FpgaFileIndex, and the entry point, until
// src/Utility/Update.cs is in the build; removed when it is.
namespace Agilent.SA.Utility
{
    internal class Update
    {
        internal static string LogFileRef = string.Empty;

        static int Main(string[] args)
        {
            return -1;
        }
    }
}
