/*
 * Reports the file version stored in the version resource of the assembly file that holds this
 * code, located through its on-disk path.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using miriDor.Utilities.Logging;

namespace miriDor.Utilities
{
    class NativeUtil
    {
        public static string GetMiriDorVersion()
        {
            string fullName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullName);

            return myFileVersionInfo.FileVersion.ToString();
        }
    }
}
