/*
 * Finds the folder path open in a given Explorer top-level window. It enumerates Shell.Application
 * windows through late-bound COM and keeps those whose HWND equals the given handle. When the
 * window has a ShellTabWindowClass child, TabOf asks each matching window for its browser's window
 * handle, and the window whose handle equals that tab wins. Otherwise the first readable path is
 * returned. COM failures give null or IntPtr.Zero rather than exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace MultiClipboard
{
    // 지금 열린 폴더.
    internal static class ExplorerPath
    {
        public static string Get(IntPtr hwnd)
        {
            try
            {
                // Passing IntPtr.Zero as the child-after argument returns the first such child;
                // with none, tab stays Zero and only the fallback path can be returned.
                IntPtr tab = Native.FindWindowEx(hwnd, IntPtr.Zero, "ShellTabWindowClass", null);
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                string any = null;
                foreach (dynamic w in shell.Windows())
                {
                    IntPtr owner;
                    // HWND is converted through long so a 64-bit handle fits; windows whose HWND
                    // can't be read are skipped.
                    try { owner = (IntPtr)(long)w.HWND; } catch { continue; }
                    if (owner != hwnd) continue;
                    string path;
                    // Windows whose Document.Folder.Self.Path can't be read are skipped, not
                    // treated as failures.
                    try { path = (string)w.Document.Folder.Self.Path; } catch { continue; }
                    if (any == null) any = path;
                    // 여러 탭이 가능한 창이면 맨 앞에 보이는 탭
                    if (tab != IntPtr.Zero && TabOf(w) == tab) return path;
                }
                // Reached when no tab matched; null if no window with this handle had a readable
                // path.
                return any;
            }
            catch { return null; }   // 관리자 권한 창 등은 조회 실패
        }

        /// <summary>
        /// Returns the shell browser's own window handle for a Shell.Application window object, or
        /// IntPtr.Zero on any failure.
        /// </summary>
        static IntPtr TabOf(object w)
        {
            try
            {
                var sp = (IServiceProvider)w;
                Guid svc = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");  // SID_STopLevelBrowser
                Guid iid = new Guid("000214E2-0000-0000-C000-000000000046");  // IShellBrowser
                object browser;
                // A nonzero HRESULT means the service isn't available, which is treated as having
                // no tab.
                if (sp.QueryService(ref svc, ref iid, out browser) != 0) return IntPtr.Zero;
                return ((IShellBrowserWindow)browser).GetWindow(out IntPtr wnd) == 0 ? wnd : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }

        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            /// <summary>
            /// PreserveSig makes the HRESULT the return value instead of an exception, so TabOf can
            /// compare it with 0.
            /// </summary>
            [PreserveSig]
            int QueryService(ref Guid sid, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object obj);
        }
        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowserWindow
        {
            [PreserveSig]
            int GetWindow(out IntPtr hwnd);
        }
    }
}
