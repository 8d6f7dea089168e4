using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace TaldaZo.Helper
{
    public static class RegistryKeyHelper
    {
        private static string REGISTRY_KEY_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static string REGISTRY_VALUE_NAME = "LandabexSign78";
        /// <summary>
        /// Quoted so a path with spaces still launches; isRun compares against this exact string,
        /// quotes included.
        /// </summary>
        private static string EXECUTABLE_PATH = @"""" + Application.ExecutablePath + @"""";

        public static void isFirstRun()
        {
            string path = PathHelper.CurrentFolderAppIsFirstRun + @"/IsFirstRun.config";
            FileInfo file = new FileInfo(path);
            // Creates the marker folder first, because WriteAllText does not create missing
            // directories.
            file.Directory.Create();
            // The marker file limits automatic autostart registration to the first launch;
            // deleting it registers again next start.
            if (!File.Exists(path))
            {
                File.WriteAllText(path, "OK");
                Run(true);
            }
        }

        public static Boolean isRun()
        {
            using (RegistryKey registryKeyRun = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
            {
                object value = registryKeyRun.GetValue(REGISTRY_VALUE_NAME);
                if (value == null)
                {
                    return false;
                }
                else
                {
                    if (!value.ToString().Equals(EXECUTABLE_PATH))
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        public static void Run(bool isRun)
        {
            using (RegistryKey registryKeyRun = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
            {
                if (isRun)
                {
                    registryKeyRun.SetValue(REGISTRY_VALUE_NAME, EXECUTABLE_PATH);
                }
                else
                {
                    // Passing false means no exception when the value is already absent.
                    registryKeyRun.DeleteValue(REGISTRY_VALUE_NAME, false);
                }
            }
        }

    }
}
