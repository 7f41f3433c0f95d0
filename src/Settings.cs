/*
 * Holds the grid size, the paste shortcut, the ordering flag, a list of process names and the
 * first-run flags, and stores them as name=value lines in settings.txt. Save and Summary share one
 * list of lines, so a report summary matches the file. Load starts from the defaults and
 * overwrites only the values it can read, and Hotkey converts shortcuts to and from text such as
 * Ctrl+Shift+V.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MultiClipboard
{
    // 설정 값 — DataDir 의 settings.txt 에 "이름=값" 한 줄씩.
    internal class Settings
    {
        public int Cols = 3, Rows = 3;
        /// <summary>
        /// This is the number of cells in the grid, 3 × 3 = 9 by default.
        /// </summary>
        public int Capacity { get { return Cols * Rows; } }
        public Hotkey Key = new Hotkey { Mods = Native.MOD_CONTROL | Native.MOD_SHIFT, Vk = (uint)Keys.V };
        public bool OursFirst = true;
        public List<string> OtherApps = DefaultApps();
        public bool AutoStartAsked, FirstRunDone;

        // Ctrl+Shift+V 를 이미 제 기능으로 쓰는 프로그램들.
        public static List<string> DefaultApps() { return new List<string> { "EXCEL", "WINWORD", "chrome", "msedge" }; }

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.txt"); } }

        IEnumerable<string> Lines()
        {
            yield return "cols=" + Cols;
            yield return "rows=" + Rows;
            yield return "key=" + Key.Save();
            yield return "oursfirst=" + (OursFirst ? 1 : 0);
            yield return "apps=" + string.Join(",", OtherApps);
            yield return "autostartasked=" + (AutoStartAsked ? 1 : 0);
            yield return "firstrundone=" + (FirstRunDone ? 1 : 0);
        }

        public string Summary() { return string.Join(" ", Lines()); }

        public void Save() { File.WriteAllLines(FilePath, Lines()); }

        public static Settings Load()
        {
            var s = new Settings();
            if (!File.Exists(FilePath)) return s;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or with nothing before it are skipped, and unknown names fall
                // through the switch.
                if (eq <= 0) continue;
                string v = line.Substring(eq + 1).Trim();
                // 읽지 못한 값은 처음 값 그대로 둔다.
                switch (line.Substring(0, eq).Trim())
                {
                    // Sizes outside 2 to 5 are ignored, so the file can never make the grid larger
                    // than 5 × 5.
                    case "cols": if (int.TryParse(v, out int c) && c >= 2 && c <= 5) s.Cols = c; break;
                    case "rows": if (int.TryParse(v, out int r) && r >= 2 && r <= 5) s.Rows = r; break;
                    // An empty value means no shortcut and is kept; a value that fails to parse
                    // leaves the default Ctrl+Shift+V in place.
                    case "key": var k = Hotkey.Parse(v); if (!k.None || v.Length == 0) s.Key = k; break;
                    case "oursfirst": if (v == "0" || v == "1") s.OursFirst = v == "1"; break;
                    // Blank entries are dropped, so "apps=" gives an empty list rather than the
                    // defaults.
                    case "apps": s.OtherApps = v.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
                    case "autostartasked": s.AutoStartAsked = v == "1"; break;
                    case "firstrundone": s.FirstRunDone = v == "1"; break;
                }
            }
            return s;
        }
    }

    // 단축키 하나. Vk 가 0 이면 없음.
    internal struct Hotkey
    {
        public uint Mods;
        public uint Vk;
        public bool None { get { return Vk == 0; } }

        static readonly (uint Flag, string Name)[] ModNames =
            { (Native.MOD_CONTROL, "Ctrl"), (Native.MOD_SHIFT, "Shift"), (Native.MOD_ALT, "Alt"), (Native.MOD_WIN, "Win") };

        string Join(string gap)
        {
            var m = Mods;
            // Modifiers always come out in the order Ctrl, Shift, Alt, Win, followed by the key's
            // Keys name, for example Ctrl+Shift+V.
            return string.Join(gap, ModNames.Where(x => (m & x.Flag) != 0).Select(x => x.Name)
                .Concat(new[] { ((Keys)Vk).ToString() }));
        }

        public override string ToString() { return None ? "없음" : Join(" + "); }

        public string Save() { return None ? "" : Join("+"); }

        public static Hotkey Parse(string text)
        {
            var k = new Hotkey();
            foreach (var part in (text ?? "").Split('+').Select(x => x.Trim()))
            {
                // A part that is not a modifier gives the default tuple with a null Name. It must
                // then be the only key: a plain key code with no modifier bits. Example: "ctrl +
                // shift + v" gives Mods 6 and Vk V, while "Ctrl+A+B", "Ctrl+Shift" and "" each
                // give the empty Hotkey.
                var mod = ModNames.FirstOrDefault(x => x.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (mod.Name != null) k.Mods |= mod.Flag;
                else if (k.Vk == 0 && Enum.TryParse(part, true, out Keys key) && key != 0 && (key & ~Keys.KeyCode) == 0) k.Vk = (uint)key;
                else return default(Hotkey);
            }
            return k.None ? default(Hotkey) : k;
        }
    }
}
