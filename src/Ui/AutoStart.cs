/*
 * Turns start-at-login on and off through a value in the current user's Run registry key. Any
 * value present counts as enabled. Enabling writes the quoted executable path, and disabling
 * deletes the value.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SnailPrinter.Ui
{
    internal static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SnailPrinter";

        public static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false))
            {
                // A missing key and a missing value both read as disabled, and the stored content
                // is never checked.
                return key?.GetValue(ValueName) is not null;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
            {
                // The exception carries a message that MainForm's AutoStartToggled handler shows
                // to the user.
                if (key is null) throw new InvalidOperationException("无法打开注册表启动项");
                if (enabled)
                {
                    // The quotes keep a path that contains spaces together as one command.
                    key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // Disabling when the value is already absent does nothing.
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
        }
    }
}
