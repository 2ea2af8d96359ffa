/*
 * Keeps a window's bounds per user as one Rect string in the registry and, when none is saved,
 * centres the requested size in the primary screen's work area.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Windows;

namespace StyleViewKeypad
{
    /// <summary>
    /// The user's settings, kept in the registry under HKEY_CURRENT_USER
    /// </summary>
    public static class Settings
    {
        private const string KeyPath = @"Software\StyleViewKeypad";
        private const string WindowPositionName = "WindowPosition";

        // The saved position, or the given size centred on the primary screen
        public static Rect GetWindowPosition(double width, double height)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                string saved = key?.GetValue(WindowPositionName) as string;

                if (saved != null)
                {
                    return Rect.Parse(saved);
                }
            }

            Rect area = SystemParameters.WorkArea;
            // For a 400x600 window in a 1920x1040 work area at 0,0, left = (1920-400)/2 = 760 and
            // top = (1040-600)/2 = 220.
            return new Rect(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
        }

        public static void SaveWindowPosition(double left, double top, double width, double height)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                // Invariant culture keeps the separators the same whatever the user's locale, so
                // Rect.Parse can read the value back.
                key.SetValue(WindowPositionName, new Rect(left, top, width, height).ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
