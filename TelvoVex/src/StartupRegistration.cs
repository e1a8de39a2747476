using Microsoft.Win32;

namespace TelvoVex
{
    /// <summary>
    /// Start at sign-in: a value named TelvoVex under HKEY_CURRENT_USER\runKey holding the quoted
    /// executable path. Registry errors reach the caller, which shows them.
    /// </summary>
    internal static class StartupRegistration
    {
        const string Name = "TelvoVex";

        internal static bool IsEnabled(string runKey, string executable)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey))
                return key != null && key.GetValue(Name) as string == "\"" + executable + "\"";
        }

        internal static void SetEnabled(string runKey, string executable, bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
            {
                if (enabled) key.SetValue(Name, "\"" + executable + "\"");
                else key.DeleteValue(Name, false);
            }
        }
    }
}
