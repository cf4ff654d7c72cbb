using System;
using System.Security.Principal;

namespace ResultProcessingToolData
{
    /// <summary>
    /// Helper class to detect if the installation is Vista.
    /// </summary>
    public abstract class WindowsVistaHelper
    {
        /// <summary>
        /// The version of Windows Vista
        /// </summary>
        public static readonly Version WindowsVistaVersion = new Version(6, 0);

        /// <summary>
        /// Determines whether the current operating system is Windows Vista or higher.
        /// </summary>
        /// <returns>True if the OS is Windows Vista or higher, false otherwise.</returns>
        public static bool IsWindowsVistaOrHigher()
        {
            // A version of 6.0 or later counts only on the Win32NT platform.
            return Environment.OSVersion.Version >= WindowsVistaVersion
              && Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        /// <summary>
        /// Determines if we currently have admin rights.
        /// </summary>
        /// <returns>True if we have admin rights, false otherwise.</returns>
        public static bool HasAdministrativeRight()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                // Under UAC, a process of an administrator account that is not elevated gets
                // false.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
