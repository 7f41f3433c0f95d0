/*
 * Keeps a shortcut in a group folder under the user's Start menu Programs folder, through the
 * WScript.Shell COM object bound at run time by ProgID and reflection. Register creates the folder
 * and writes a shortcut pointing at the current exe. FixIfMoved rewrites it when the stored target
 * differs, and Unregister deletes it along with the folder once the folder is empty. IsRegistered
 * only checks that the file exists.
 */
using System;
using System.IO;

namespace MultiClipboard;

/// <summary>
/// 시작 메뉴 [Orin Labs] 폴더에 바로가기. 검색에 뜬다.
/// WScript.Shell COM을 늦게 묶습니다.
/// </summary>
internal static class StartMenu
{
    public const string Group = "Orin Labs";

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Group);

    public static string LinkPath => Path.Combine(Dir, "Orin Multi Clipboard.lnk");

    /// <summary>
    /// CreateShortcut opens the shortcut at path, or prepares a new one; nothing is written to disk
    /// until Save is invoked.
    /// </summary>
    private static object Shortcut(string path)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell")!;
        object shell = Activator.CreateInstance(t)!;
        return t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path })!;
    }

    /// <summary>
    /// Properties are set and read by name through reflection, since the COM type is only known at
    /// run time.
    /// </summary>
    private static void Set(object o, string name, object v)
    {
        o.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, o, new[] { v });
    }

    private static object? Get(object o, string name)
    {
        return o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);
    }

    /// <summary>지금 바로가기가 가리키는 exe. 바로가기가 없거나 읽지 못하면 null.</summary>
    public static string? RegisteredExe()
    {
        try
        {
            if (!File.Exists(LinkPath)) return null;
            string? t = Get(Shortcut(LinkPath), "TargetPath") as string;
            // An empty target counts the same as an unreadable shortcut.
            return string.IsNullOrEmpty(t) ? null : t;
        }
        catch { return null; }
    }

    public static bool IsRegistered => File.Exists(LinkPath);

    public static void Register()
    {
        string exe = AppInfo.ExePath;
        Directory.CreateDirectory(Dir);
        object sc = Shortcut(LinkPath);
        Set(sc, "TargetPath", exe);
        Set(sc, "WorkingDirectory", Path.GetDirectoryName(exe)!);
        // ",0" selects the first icon inside the exe.
        Set(sc, "IconLocation", exe + ",0");
        Set(sc, "Description", "여러 번 복사한 것을 골라 붙여 넣기");
        sc.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
    }

    /// <summary>
    /// 바로가기가 다른 exe를 가리키면 지금 exe로 다시 등록한다.
    /// </summary>
    public static void FixIfMoved()
    {
        try
        {
            // The comparison ignores case; a null from an unreadable shortcut counts as different,
            // so the shortcut is rewritten.
            if (IsRegistered && !string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase))
                Register();
        }
        catch { }
    }

    /// <summary>바로가기를 지운다 — 폴더가 비면 폴더까지.</summary>
    public static void Unregister()
    {
        if (File.Exists(LinkPath)) File.Delete(LinkPath);
        try
        {
            // The group folder is removed only when empty, so other shortcuts in it stay; errors
            // here are ignored.
            if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0)
                Directory.Delete(Dir);
        }
        catch { }
    }
}
