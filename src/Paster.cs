/*
 * Moves a stored clip item into another program or onto disk. PasteAsync snapshots the current
 * clipboard and writes either the item's original formats or a text-only form built by PlainText.
 * It then passes the new sequence number to the Watcher's MarkOwn, focuses the target and sends
 * Ctrl+V. After a wait, it restores the snapshot if nothing else has written the clipboard
 * meanwhile. SaveToFolder writes the item as files without touching the clipboard, and Unique
 * picks names that don't collide. PasteAsync reports problems as message strings, while
 * SaveToFolder throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MultiClipboard
{
    // 고른 조각을 원본 그대로 붙여넣기하고 제자리로 돌아옵니다.
    internal static class Paster
    {
        // 글 부분만 — 텍스트 칸·파일 이름 묶음을 붙일 때 씁니다(어디에 붙이지 않고 파일로 저장할 때도).
        public static string PlainText(ClipItem item, string targetProcess, PasteMode mode = PasteMode.Plain)
        {
            // File lists win when Names or Paths is asked for or there is no text; Names trims a
            // trailing backslash first, so "C:\a\b\" gives "b".
            if (item.HasFiles && (mode == PasteMode.Names || mode == PasteMode.Paths || !item.HasText))
                return string.Join(Environment.NewLine,
                    mode == PasteMode.Names ? item.Files.Select(f => Path.GetFileName(f.TrimEnd('\\'))) : item.Files);
            if (!item.HasText) return null;

            // Tabs survive only when Excel-sourced text goes back to Excel; elsewhere each tab
            // becomes one space, so "a\tb" becomes "a b".
            if (!(item.FromExcel && string.Equals(targetProcess, "EXCEL", StringComparison.OrdinalIgnoreCase)))
                return item.Text.Replace('\t', ' ');
            return item.Text;
        }

        /// <summary>
        /// Process names are matched ignoring case, so "excel" also counts.
        /// </summary>
        static readonly HashSet<string> TextApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "notepad", "wordpad", "EXCEL", "WINWORD", "Hwp", "POWERPNT" };

        public static bool IsTextApp(string process)
        {
            return !string.IsNullOrEmpty(process) && TextApps.Contains(process);
        }

        // 실패하면 사유를, 성공하면 null을 돌려줍니다
        public static async Task<string> PasteAsync(Watcher w, ClipItem item, PasteMode mode, Target t)
        {
            // 작업 직전의 클립보드(아직 캡처 전이어도 바로 읽어서 보관)
            var saved = Clip.Read(w.Handle, out _, true);
            bool plain = mode != PasteMode.Original;
            IEnumerable<ClipFormat> toPaste;
            if (plain)
            {
                string s = PlainText(item, t.Process, mode);
                // PlainText returns null only for an item with neither files nor text, such as a
                // picture alone.
                if (s == null) return "사진은 서식 없이 붙일 수 없습니다.";
                toPaste = Clip.TextOnly(s);
            }
            else toPaste = Clip.Original(item);

            uint seq = Clip.Write(w.Handle, toPaste);
            // A sequence number of 0 means the write failed, and nothing has been pasted yet.
            if (seq == 0) return "클립보드를 쓸 수 없습니다. 잠시 뒤 다시 해 보세요.";
            w.MarkOwn(seq);

            // From here on the clipboard already holds the chosen content, which is why these
            // messages ask the user to press Ctrl+V.
            if (t.Hwnd == IntPtr.Zero || !Native.IsWindow(t.Hwnd))
                return "붙여 넣을 창을 찾지 못했습니다. 고른 내용을 클립보드에 올렸으니 Ctrl+V를 눌러 주세요.";
            if (Native.TargetBlocked(t.Hwnd))
                return "관리자 권한으로 실행된 창이라 대신 붙여 넣을 수 없습니다.\n"
                     + "고른 내용을 클립보드에 올렸으니 Ctrl+V를 눌러 주세요.";

            await Activate(t.Hwnd);
            // Held modifier keys are released and a 30 ms pause follows, so the target receives a
            // clean Ctrl+V.
            Native.ReleaseModifiers();
            await Task.Delay(30);
            Native.SendCtrlV();
            // The clipboard must not be restored before the target has read it, so Excel gets 1200
            // ms and other programs 700 ms.
            await Task.Delay(t.Process.Equals("EXCEL", StringComparison.OrdinalIgnoreCase) ? 1200 : 700);

            // 붙여넣기를 마친 뒤 원래 클립보드로 되돌립니다
            if (saved != null && Native.GetClipboardSequenceNumber() == seq)
            {
                // The sequence check above means the old clipboard is put back only when nothing
                // else wrote in the meantime; the restore is also passed to MarkOwn.
                uint back = Clip.Write(w.Handle, saved.Formats);
                if (back != 0) w.MarkOwn(back);
            }
            return null;
        }

        // 포커스를 완전히 넘겨받을 때까지 재촉(단축키 하나로 팝업을 닫고 대상을 띄우는 경우 대비)
        static async Task Activate(IntPtr h)
        {
            // Foreground is checked up to 20 times at 15 ms intervals. On the sixth check, this
            // thread's input is attached to the foreground window's thread, focus is retried, and
            // the threads are detached again.
            Native.SetForegroundWindow(h);
            for (int i = 0; i < 20 && Native.GetForegroundWindow() != h; i++)
            {
                if (i == 5)
                {
                    uint me = Native.GetCurrentThreadId();
                    uint fg = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out uint _);
                    Native.AttachThreadInput(me, fg, true);
                    Native.SetForegroundWindow(h);
                    Native.AttachThreadInput(me, fg, false);
                }
                await Task.Delay(15);
            }
            // A further 40 ms lets the newly focused window settle before keys are sent.
            await Task.Delay(40);
        }

        // ── 선택한 칸을 폴더의 파일로 만들기(클립보드를 건드리지 않음) ──
        // 파일 있으면 그 파일 자체, 글은 .txt, 사진은 .png — 붙여넣기 순서와 같은 우선순위.
        public static string SaveToFolder(ClipItem item, PasteMode mode, string folder, DateTime? now = null)
        {
            // Throws unless folder names an existing directory.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new InvalidOperationException("이 위치에는 파일을 만들 수 없습니다.\n(내 PC·라이브러리 같은 곳은 폴더를 열고 해 주세요)");
            // Example: 14:05:09 on 3 Mar 2025 gives "IxtaNia_250303_140509".
            string stamp = "IxtaNia_" + (now ?? DateTime.Now).ToString("yyMMdd_HHmmss");

            // 이름·경로만 — 파일들이 든 칸이면 이름 목록
            if (item.HasFiles && (mode == PasteMode.Names || mode == PasteMode.Paths))
            {
                // Names or Paths mode yields one UTF-8 .txt file with a BOM and a trailing
                // newline.
                string p = Unique(folder, stamp, ".txt");
                File.WriteAllText(p, PlainText(item, "explorer", mode) + Environment.NewLine, new UTF8Encoding(true));
                return Path.GetFileName(p);
            }

            if (item.HasFiles)
            {
                var made = new List<string>();
                foreach (var f in item.Files)
                {
                    // Folders keep their whole name, while files split off the extension: if
                    // "r.txt" already exists, a copy of it becomes "r_2.txt".
                    bool dir = Directory.Exists(f);
                    if (!dir && !File.Exists(f)) continue;              // 옮겨지거나 지워진 항목은 건너뜀
                    string nm = Path.GetFileName(f.TrimEnd('\\'));
                    string dest = Unique(folder, dir ? nm : Path.GetFileNameWithoutExtension(nm), dir ? "" : Path.GetExtension(nm));
                    // The Visual Basic FileSystem copy shows a dialog only on errors.
                    if (dir) Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(f, dest, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs);
                    else Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(f, dest, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs);
                    made.Add(Path.GetFileName(dest));
                }
                // Zero means every listed path had vanished.
                if (made.Count == 0) throw new InvalidOperationException("복사해 둔 파일이 지금은 없습니다(옮겨졌거나 지워짐).");
                // 파일 하나일 때는 만든 이름을, 여럿이면 첫 이름과 나머지 개수를 돌려준다.
                return made.Count == 1 ? made[0] : string.Format("{0} 외 {1}개", made[0], made.Count - 1);
            }
            if (item.HasText)
            {
                // In Plain mode "explorer" never matches EXCEL, so tabs become spaces; other modes
                // write the text unchanged.
                string s = mode == PasteMode.Plain ? PlainText(item, "explorer", PasteMode.Plain) : item.Text;
                string p = Unique(folder, stamp, ".txt");
                File.WriteAllText(p, s, new UTF8Encoding(true));
                return Path.GetFileName(p);
            }
            if (item.HasImage)
            {
                string p = Unique(folder, stamp, ".png");
                // The loaded bitmap is disposed once it has been saved as PNG.
                using (var bmp = Clip.LoadImage(item)) bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                return Path.GetFileName(p);
            }
            throw new InvalidOperationException("이 칸은 파일로 만들 수 있는 내용(글·사진·파일)이 없습니다.");
        }

        // 같은 폴더에 이름이 겹치면 뒤에 _2, _3 … 를 붙입니다
        public static string Unique(string folder, string name, string ext)
        {
            string path = Path.Combine(folder, name + ext);
            int i = 2;
            // Both files and folders count as taken: if "stamp.txt" exists, "stamp_2.txt" is
            // tried, then "stamp_3.txt".
            while (File.Exists(path) || Directory.Exists(path))
                path = Path.Combine(folder, string.Format("{0}_{1}{2}", name, i++, ext));
            return path;
        }
    }
}
