/*
 * STAND-IN for the Windows elevation check: whether this process runs with administrative
 * (here, root) rights.
 */
using System;

namespace Evlavia.WindowsApi
{
    public static class UserAccountControl
    {
        public static bool HasAdministrativeRights()
        {
            return Environment.IsPrivilegedProcess;
        }
    }
}
