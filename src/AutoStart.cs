/*
 * Turns starting with Windows on or off through a Run value in the current user's registry,
 * pointing at the installed or running executable.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace ScreenNotice
{
    internal static class AutoStart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "ScreenNotice";
        internal static bool Register(RegistryKey key, bool enable)
        {
            // The path is quoted so spaces in it survive; PersistentStorage.InstalledExe takes
            // precedence when set.
            string value = enable
                ? "\"" + (PersistentStorage.InstalledExe ?? Assembly.GetExecutingAssembly().Location) + "\""
                : null;
            // Writes only when the stored string differs; disabling deletes the value without
            // throwing if it is absent.
            if (enable) { if (!string.Equals(key.GetValue(Name) as string, value, StringComparison.Ordinal)) key.SetValue(Name, value, RegistryValueKind.String); }
            else key.DeleteValue(Name, false);
            // Reports whether the registry now matches the request: the quoted path when enabling,
            // no value (null equals null) when disabling.
            return Equals(key.GetValue(Name), value);
        }
        public static bool Apply(bool enable)
        {
            // CreateSubKey opens or creates the Run key; any exception is logged by type name only
            // and reported as false.
            try { using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) return Register(key, enable); }
            catch (Exception ex) { Log.Info("开机自动启动设置失败 " + ex.GetType().Name); return false; }
        }
    }
}
