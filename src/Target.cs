/*
 * Describes where a chosen clip goes: a window to paste into, or a folder to save files in when
 * that window is the desktop or an Explorer folder window. Of checks the window's class and, for
 * folder windows, switches to a file-mode target while keeping the handle and process name.
 * ChoiceMenu lists the four paste modes for a clip and a target, enables only those that fit, and
 * writes the hint shown under the grid.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MultiClipboard
{
    internal enum PasteMode { Original, Plain, Names, Paths }

    // 고른 것이 갈 곳 — 붙여 넣을 창, 또는 파일로 만들 폴더.
    internal class Target
    {
        public IntPtr Hwnd;
        public string Process = "";
        public string Folder;
        public bool FileMode;
        public bool IsDesktop;
        // 폴더의 마지막 이름. 드라이브 맨 위는 "".
        public string FolderName { get { return string.IsNullOrEmpty(Folder) ? "" : Path.GetFileName(Folder.TrimEnd('\\', '/')); } }
        // 알림과 목록 막대에 쓰는 폴더 이름: 바탕 화면, "이름 폴더", 이름이 없으면 그냥 폴더.
        public string Place { get { return IsDesktop ? "바탕 화면" : FolderName.Length > 0 ? FolderName + " 폴더" : "폴더"; } }

        public static Target Of(IntPtr hwnd)
        {
            var t = new Target { Hwnd = hwnd, Process = Native.ProcessNameOf(hwnd) };
            string cls = Native.ClassOf(hwnd);
            // Progman and WorkerW are desktop window classes and map to the user's desktop folder;
            // CabinetWClass and ExploreWClass are folder windows whose path comes from
            // ExplorerPath.
            string folder = cls == "Progman" || cls == "WorkerW" ? Desktop
                : cls == "CabinetWClass" || cls == "ExploreWClass" ? ExplorerPath.Get(hwnd) : null;
            // When no folder is found, the target is the window itself.
            if (folder == null) return t;
            var f = ForFolder(folder);
            f.Hwnd = hwnd;
            f.Process = t.Process;
            return f;
        }

        static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        public static Target ForFolder(string path)
        {
            // The comparison ignores case and trailing slashes, and an empty system folder path
            // never counts as a match.
            bool Same(string a, string b) => b.Length > 0 &&
                string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            return new Target
            {
                Folder = path, FileMode = true,
                IsDesktop = Same(path, Desktop) || Same(path, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)),
            };
        }
    }

    // 칸 하나를 어떻게 넣을지 고르는 차림표.
    internal static class ChoiceMenu
    {
        public class Option
        {
            public PasteMode Mode;
            public string Name;
            public char Key;
            public bool Enabled;
        }

        // 글만 받는 프로그램에 사진만 든 칸.
        static bool PictureIntoText(ClipItem item, Target t) =>
            !t.FileMode && item.HasImage && !item.CanPlain && Paster.IsTextApp(t.Process);

        public static List<Option> OptionsFor(ClipItem item, Target t)
        {
            // There are always four options in this fixed order. Pick takes the first enabled one,
            // so Original is chosen unless a picture-only clip is going into a text-only program.
            return new List<Option>
            {
                new Option { Mode = PasteMode.Original, Name = "원본 그대로", Key = 'O', Enabled = !PictureIntoText(item, t) },
                new Option { Mode = PasteMode.Plain, Name = "서식 없이", Key = 'T', Enabled = item.CanPlain },
                new Option { Mode = PasteMode.Names, Name = "파일 이름", Key = 'N', Enabled = item.HasFiles },
                new Option { Mode = PasteMode.Paths, Name = "파일 경로", Key = 'P', Enabled = item.HasFiles },
            };
        }

        public static string HintFor(ClipItem item, Target t)
        {
            // The checks run in order: file mode first, then a picture that cannot go in, a partly
            // stored clip, and last, tab-separated text; anything else gets no hint.
            if (t.FileMode)
                return item.HasFiles ? "파일을 그대로 복사해 넣습니다. 이름·경로는 .txt 로 만듭니다."
                     : item.HasText ? "글을 .txt 파일로 만듭니다."
                     : item.HasImage ? "사진을 .png 파일로 만듭니다." : "파일로 만들 수 있는 내용이 없습니다.";
            if (PictureIntoText(item, t)) return t.Process + "에는 글만 들어가서 사진을 붙일 수 없습니다.";
            if (item.Partial) return "너무 커서 일부 형식만 보관했습니다. 원본과 다르게 붙을 수 있습니다.";
            if (item.HasText && item.Text.IndexOf('\t') >= 0)
                return item.FromExcel && string.Equals(t.Process, "EXCEL", StringComparison.OrdinalIgnoreCase)
                    ? "엑셀에서 엑셀로 — 서식 없이 붙여도 칸 나눔을 지킵니다."
                    : "서식 없이 붙이면 칸 나눔(탭)이 빈칸이 됩니다.";
            return "";
        }
    }
}
