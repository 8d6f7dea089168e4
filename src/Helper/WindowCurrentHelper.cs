using System.Windows;

namespace TaldaZo.Helper
{
    public static class WindowCurrentHelper 
    {
        public static bool IsAdministrator()
        {
            System.Security.Principal.WindowsIdentity WinIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal WinPrincipal = new System.Security.Principal.WindowsPrincipal(WinIdentity);
            // Checks the current process token, so under UAC a non-elevated administrator returns
            // false.
            return WinPrincipal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        public static string CurrentUser() 
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }

    }

}
