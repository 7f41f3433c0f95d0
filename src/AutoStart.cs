using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace MultiClipboard
{
    // 로그인할 때 자동으로 실행한다.
    internal static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "BralaTec";

        // 실행할 때는 바탕 창만 띄우고 숨긴다.
        private static string Command => "\"" + AppInfo.ExePath + "\" --tray";

        // 현재 등록되어 있는 명령줄. 없으면 null.
        public static string Registered()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k?.GetValue(ValueName) as string;
            }
            catch { return null; }
        }

        // 등록된 값이 있는지.
        public static bool IsRegistered =>
            !string.IsNullOrEmpty(Registered());

        public static void Register()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                k.SetValue(ValueName, Command);
        }

        public static void Unregister()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    k?.DeleteValue(ValueName, false);
            }
            catch { }
        }

        // 등록은 남아 있는데 실행 파일이 옮겨진 경우 로그인할 때 깨진다. 시작할 때 맞춘다.
        public static void FixIfMoved()
        {
            try
            {
                // Comparison ignores case because Windows paths are case-insensitive; only a
                // registration that already exists is rewritten, so a user who turned it off is
                // not re-enabled.
                if (IsRegistered && !string.Equals(Registered(), Command, StringComparison.OrdinalIgnoreCase))
                    Register();
            }
            catch { }
        }

        // 지금 프로세스가 로그인 직후에 시작되었는지.
        public static bool LooksLikeLogon()
        {
            try
            {
                // 가장 먼저 뜬 explorer.exe 가 2분 안에 시작되었으면 로그인 직후로 본다.
                var first = DateTime.MaxValue;
                foreach (var p in Process.GetProcessesByName("explorer"))
                {
                    // StartTime can throw for processes this user may not query; those are
                    // skipped.
                    try { if (p.StartTime < first) first = p.StartTime; }
                    catch { }
                    finally { p.Dispose(); }
                }
                if (first == DateTime.MaxValue) return false;  // 로그인 중이 아니다
                // With no explorer process found, this is never treated as a logon start.
                return (DateTime.Now - first).TotalSeconds < 120;
            }
            catch { return false; }
        }
    }
}
