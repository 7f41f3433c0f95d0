/*
 * Declares the Win32 clipboard, memory, window, token, hotkey and keyboard-input calls the program
 * uses, plus small helpers built on them. The window helpers turn a handle into a process id,
 * process name or class name, and give 0 or an empty string for a zero handle or a failed lookup.
 * The two elevation checks feed TargetBlocked, which decides whether synthetic keys would be
 * dropped by the target. The key helpers build INPUT records and pass each batch to SendInput in
 * one call; combos press keys in order and release them in reverse.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MultiClipboard
{
    // Win32 호출과 그 위의 작은 도우미들.
    internal static class Native
    {
        public const uint GMEM_MOVEABLE = 0x0002;
        public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;
        public const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll", SetLastError = true)] public static extern bool OpenClipboard(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool CloseClipboard();
        [DllImport("user32.dll")] public static extern bool EmptyClipboard();
        [DllImport("user32.dll")] public static extern IntPtr GetClipboardData(uint format);
        [DllImport("user32.dll")] public static extern IntPtr SetClipboardData(uint format, IntPtr mem);
        [DllImport("user32.dll")] public static extern uint EnumClipboardFormats(uint format);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClipboardFormatW")]
        public static extern uint RegisterClipboardFormat(string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClipboardFormatNameW")]
        public static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);
        [DllImport("user32.dll")] public static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();

        [DllImport("kernel32.dll")] public static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll")] public static extern IntPtr GlobalLock(IntPtr mem);
        [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(IntPtr mem);
        [DllImport("kernel32.dll")] public static extern UIntPtr GlobalSize(IntPtr mem);
        [DllImport("kernel32.dll")] public static extern IntPtr GlobalFree(IntPtr mem);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll")] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll")] static extern bool GetTokenInformation(IntPtr token, int cls, out int value, uint len, out uint got);

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint from, uint to, bool attach);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowExW")]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
        static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);

        // 창을 가진 프로세스 이름(.exe 없이). 없으면 "".
        public static string ProcessNameOf(IntPtr hwnd)
        {
            uint pid = PidOf(hwnd);
            if (pid == 0) return "";
            try { using (var p = Process.GetProcessById((int)pid)) return p.ProcessName; }
            catch { return ""; }
        }

        /// <summary>
        /// A zero handle gives 0 without calling Windows, and ProcessNameOf treats 0 as no process.
        /// </summary>
        public static uint PidOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return 0;
            GetWindowThreadProcessId(hwnd, out uint pid);
            return pid;
        }

        public static string ClassOf(IntPtr hwnd)
        {
            // Class names are read into a 256-character buffer; a zero handle or a failed read
            // gives an empty string, which Target.Of treats as an ordinary window.
            var sb = new StringBuilder(256);
            return hwnd != IntPtr.Zero && GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        // 관리자 권한인지. 물어볼 수 없으면 null.
        static bool? Elevated(uint pid)
        {
            // Opens the process with only the limited query right, then reads TokenElevation as a
            // 4-byte value in which nonzero means elevated. Pid 0, a refused open or any failed
            // step gives null rather than a guess, and both handles are closed in finally blocks.
            IntPtr p = pid == 0 ? IntPtr.Zero : OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (p == IntPtr.Zero) return null;
            try
            {
                if (!OpenProcessToken(p, 0x0008, out IntPtr tok)) return null;     // TOKEN_QUERY
                try { return GetTokenInformation(tok, 20, out int e, 4, out _) ? e != 0 : (bool?)null; }   // TokenElevation
                finally { CloseHandle(tok); }
            }
            finally { CloseHandle(p); }
        }

        // 윈도우가 가짜 입력을 버리는 창인지 — 대상이 관리자 권한(또는 알 수 없음)인데 우리는 아닐 때.
        public static bool TargetBlocked(IntPtr hwnd)
        {
            // The target counts as blocked unless we are known to be elevated, and then only if
            // the target is not known to be unelevated. Example: we are unelevated (false) and the
            // target's token cannot be read (null), so false != true and null != false give true.
            // If we are elevated, the result is always false.
            return Elevated((uint)Process.GetCurrentProcess().Id) != true && Elevated(PidOf(hwnd)) != false;
        }

        // 다른 프로그램이 앞에 있어도 우리 창을 앞으로 가져온다.
        public static void ForceForeground(IntPtr hwnd)
        {
            // Attaching our input queue to the foreground thread lets SetForegroundWindow take
            // effect while another program is in front. The attach is skipped when there is no
            // foreground thread or it is our own, and it is undone right after.
            uint me = GetCurrentThreadId();
            uint fg = GetWindowThreadProcessId(GetForegroundWindow(), out _);
            bool attached = fg != 0 && fg != me && AttachThreadInput(me, fg, true);
            SetForegroundWindow(hwnd);
            if (attached) AttachThreadInput(me, fg, false);
        }

        const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

        public static void ReleaseModifiers()
        {
            // Sends a key-up only for modifiers whose high bit shows them held down right now, so
            // a held modifier does not combine with keys sent afterwards.
            foreach (ushort vk in new[] { VK_CONTROL, VK_SHIFT, VK_MENU, VK_LWIN, VK_RWIN })
                if ((GetAsyncKeyState(vk) & 0x8000) != 0) Send(Key(vk, true));
        }

        public static void SendCtrlV() { SendKeys(VK_CONTROL, 'V'); }

        // 단축키와 같은 조합을 보낸다: 누른 순서대로 누르고 거꾸로 뗀다.
        public static void SendCombo(uint mods, uint vk)
        {
            // Modifiers are added in the fixed order Ctrl, Shift, Alt, Win, with Win always mapped
            // to the left Win key, and the main key goes last. Example: MOD_CONTROL|MOD_SHIFT with
            // V gives Ctrl down, Shift down, V down, V up, Shift up, Ctrl up.
            var keys = new System.Collections.Generic.List<ushort>();
            if ((mods & MOD_CONTROL) != 0) keys.Add(VK_CONTROL);
            if ((mods & MOD_SHIFT) != 0) keys.Add(VK_SHIFT);
            if ((mods & MOD_ALT) != 0) keys.Add(VK_MENU);
            if ((mods & MOD_WIN) != 0) keys.Add(VK_LWIN);
            keys.Add((ushort)vk);
            SendKeys(keys.ToArray());
        }

        static void SendKeys(params ushort[] vks)
        {
            // All the key-downs come first, then the key-ups in reverse order, and the whole list
            // goes out in a single SendInput call.
            var list = new System.Collections.Generic.List<INPUT>();
            foreach (var vk in vks) list.Add(Key(vk, false));
            for (int i = vks.Length - 1; i >= 0; i--) list.Add(Key(vks[i], true));
            Send(list.ToArray());
        }

        /// <summary>
        /// Only the virtual-key code and the key-up flag are set; scan code, time and extra info
        /// stay zero.
        /// </summary>
        static INPUT Key(ushort vk, bool up) =>
            new INPUT { type = 1, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? 2u : 0u } } };   // INPUT_KEYBOARD, KEYEVENTF_KEYUP

        /// <summary>
        /// SendInput needs the size of one INPUT record, which Marshal.SizeOf takes from the
        /// layouts below, including the union.
        /// </summary>
        static void Send(params INPUT[] inputs) { SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))); }

        [StructLayout(LayoutKind.Sequential)]
        struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

        // MOUSEINPUT is the largest member of the union, so it gives INPUT its Windows size.
        [StructLayout(LayoutKind.Explicit)]
        struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public uint type; public InputUnion u; }
    }
}
