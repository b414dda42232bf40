/*
 * Records two per-user registry facts: whether the app is listed in the Windows Run key so it
 * starts at logon, and a marker under the app's own key saying the autostart choice was made.
 * Every method swallows registry errors, so reads return false and writes do nothing.
 */
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Autostart {
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string Marker = "AutostartConfigured";
    private static string AppName { get { return BrandInfo.AppName; } }
    private static string ConfigKey { get { return BrandInfo.RegistryKey; } }

    internal static bool IsConfigured() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigKey, false)) {
                // A missing key and a missing value both mean not configured; the marker's stored
                // value is never read.
                return key != null && key.GetValue(Marker) != null;
            }
        } catch {
            return false;
        }
    }

    internal static void MarkConfigured() {
        try {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey)) {
                if (key != null) key.SetValue(Marker, "1");
            }
        } catch { }
    }

    internal static bool IsEnabled() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false)) {
                return key != null && key.GetValue(AppName) != null;
            }
        } catch {
            return false;
        }
    }

    internal static void SetEnabled(bool enable) {
        try {
            // The Run key is opened writable but never created; if it is absent the call returns.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                if (key == null) return;
                if (enable) {
                    string exe = Application.ExecutablePath;
                    // Quoting keeps a path with spaces as one argument.
                    key.SetValue(AppName, "\"" + exe + "\" --tray");
                } else {
                    key.DeleteValue(AppName, false);
                }
            }
        } catch { }
    }
}
