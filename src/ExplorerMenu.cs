/*
 * Adds a per-user right-click entry for folder backgrounds under the current user's class
 * registrations, whose command starts the executable with the clicked folder. RegisteredCommand
 * reads the command subkey's default value. Register writes the caption, icon and command.
 * Unregister removes the whole key tree. FixIfMoved rewrites the entry only when one exists and
 * its stored command differs, ignoring case, from the one built from the current executable path.
 */
using System;
using Microsoft.Win32;

namespace MultiClipboard
{
    // 폴더 배경의 우클릭 메뉴에 멀티 붙여넣기 항목을 넣는다.
    //
    // 그 폴더 경로를 --explorer 로 넘긴다.
    internal static class ExplorerMenu
    {
        private const string Key =
            @"Software\Classes\Directory\Background\shell\BralaTec";

        private static string Command =>
            "\"" + AppInfo.ExePath + "\" --explorer \"%V\"";

        public static string RegisteredCommand()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Key + @"\command"))
                    return k?.GetValue(null) as string;
            }
            catch { return null; }
        }

        public static bool IsRegistered => !string.IsNullOrEmpty(RegisteredCommand());

        public static void Register()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue(null, "Welvirel 멀티 붙여넣기");
                k.SetValue("Icon", "\"" + AppInfo.ExePath + "\",0");
                using (var c = k.CreateSubKey(@"command"))
                    c.SetValue(null, Command);
            }
        }

        public static void Unregister()
        {
            // The false argument keeps a missing key from throwing, and the catch swallows any
            // other registry failure, so unregistering twice is harmless.
            try { Registry.CurrentUser.DeleteSubKeyTree(Key, false); } catch { }
        }

        public static void FixIfMoved()
        {
            try
            {
                if (IsRegistered && !string.Equals(
                        RegisteredCommand(), Command, StringComparison.OrdinalIgnoreCase))
                    Register();
            }
            catch { }
        }
    }
}
