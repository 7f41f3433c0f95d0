/*
 * Main turns the command line into at most one command string and uses a per-user named mutex to
 * keep a single running instance. A later launch forwards its command to the running instance and
 * exits. The first instance accepts only folder, paste and settings commands and runs the
 * application, queuing the command until the message loop is up. With --test first, TestMode runs
 * each argument as one step against a hidden window, a clip store and an optional watcher. It
 * records named values for later expect= checks and returns the failure count as the exit code.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MultiClipboard
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --test is recognised only as the first argument; the remaining arguments go to
            // TestMode and its failure count becomes the process exit code.
            if (args.Length >= 1 && args[0] == "--test")
                return TestMode(args.Skip(1).ToArray());

            string cmd = null;
            // 탐색기 컨텍스트 메뉴: --explorer "폴더"
            int exIdx = Array.IndexOf(args, "--explorer");
            if (exIdx >= 0)
                cmd = "explorer|" + (exIdx + 1 < args.Length ? args[exIdx + 1] : "");
            var cmdArg = args.FirstOrDefault(a => a.StartsWith("--cmd="));
            // Because this runs after the explorer check, a --cmd= argument wins over --explorer;
            // Substring(6) drops the six-character prefix, so "--cmd=paste" gives "paste".
            if (cmdArg != null) cmd = cmdArg.Substring(6);
            bool wantTray = args.Contains("--tray");

            // The user name in the mutex name gives each user their own single instance;
            // createdNow is false when another process already holds it.
            var mutex = new Mutex(true, "TalleTo_MultiClipboard_" + Environment.UserName, out bool createdNow);
            try
            {
                if (!createdNow)
                {
                    // 이미 실행 중인 인스턴스에 명령을 보낸다. 받지 못하면 잠시 뒤 다시 시도한다.
                    //   --tray 만 받았으면 보낼 것이 없으니 바로 끝낸다.
                    for (int i = 0; i < 20; i++)
                    {
                        // A --tray launch with no command has nothing to forward, so it exits on
                        // the first pass without contacting the running instance.
                        if (wantTray && cmd == null) return 0;
                        // A plain launch with no command forwards "settings". Up to 20 attempts
                        // 150 ms apart give the running instance about three seconds to answer
                        // before this launch gives up, still returning 0.
                        if (Watcher.SendToRunning(cmd ?? "settings")) return 0;
                        Thread.Sleep(150);
                    }
                    return 0;
                }

                // 첫 인스턴스가 처리하는 명령은 탐색기·붙여넣기·설정뿐이다.
                bool instanceless = cmd != null &&
                    (cmd.StartsWith("explorer|") || cmd == "paste" || cmd == "settings");
                // Any other command, such as an arbitrary --cmd= value, ends the process when no
                // instance is running instead of starting the application.
                if (cmd != null && !instanceless)
                {
                    return 0;
                }

                // 처리되지 않은 예외가 스레드를 조용히 죽이지 않게 한다.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Only the exception type name and message are logged, and the loop keeps running
                // after the error.
                Application.ThreadException += (s, e) =>
                {
                    Log.Error("오류: " + e.Exception.GetType().Name +
                              " " + e.Exception.Message);
                };

                // True is passed only when the launch had neither --tray nor a command.
                var app = new App(!wantTray && cmd == null);
                if (cmd != null)
                {
                    // 메시지 루프 시작 뒤에 실행하려고 Idle 한 번을 쓴다.
                    EventHandler once = null;
                    once = (s, e) =>
                    {
                        // Idle fires repeatedly, so the handler unsubscribes before running the
                        // command, making sure it runs exactly once.
                        Application.Idle -= once;
                        app.Run(cmd);
                    };
                    Application.Idle += once;
                }
                Application.Run(app);
                // The mutex stays owned for the whole message loop; a second launch during that
                // time takes the forwarding path above.
                GC.KeepAlive(mutex);
            }
            finally
            {
                mutex?.Dispose();
            }
            return 0;
        }

        // ---------------- 내부 테스트 모드 ----------------
        // 인자마다 한 가지 동작을 하고 결과를 한 줄씩 적는다.
        //
        // 사용 예: --test settext=가나다 record dump expect=item0|T|가나다 log=test_out.txt
        // log=경로 를 주면 결과를 그 파일에도 쓴다. 돌려주는 값은 실패한 수다.
        private static int TestMode(string[] args)
        {
            // Maps a mode name: "plain" or "1" gives Plain, "names" and "paths" their own modes,
            // and anything else, including an empty string, gives Original.
            PasteMode ModeOf(string name) =>
                name == "plain" || name == "1" ? PasteMode.Plain :
                name == "names" ? PasteMode.Names :
                name == "paths" ? PasteMode.Paths : PasteMode.Original;
            // Keeps each result on one tab-separated line: carriage returns are dropped and
            // newlines and tabs are written as \n and \t, so "a\r\nb" prints as a\nb.
            string Esc(string text) => (text ?? "(null)")
                .Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");
            // Does the reverse for test input: \t becomes a tab and \n becomes CRLF, so
            // settext=a\nb places "a\r\nb" on the clipboard.
            string Un(string text) => text.Replace("\\t", "\t").Replace("\\n", "\r\n");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Welvirel Multi Clipboard 1.0.0.0 " + AppInfo.KindText + " test");

            string logPath = null;
            int fail = 0;
            var owner = new NativeWindow();
            // A hidden native window supplies the handle that the test's own clipboard reads and
            // writes use.
            owner.CreateHandle(new CreateParams { Caption = "BralaTec_Test" });
            // cap= replaces this with a new store built from its number, dropping every recorded
            // item; a watcher created earlier keeps the old store.
            var store = new ClipStore(9);
            // Stays null until a watch step runs; steps that use the watcher before then throw,
            // and the catch below counts them as failures.
            Watcher watcher = null;
            var vals = new System.Collections.Generic.Dictionary<string, string>();

            // Stores the value for later expect= steps and also writes it as an upper-cased key, a
            // tab and the value.
            void Put(string k, string v) { vals[k] = v; sb.AppendLine(k.ToUpperInvariant() + "\t" + v); }
            // The index is parsed from text; a bad or out-of-range index throws and is counted as
            // a failure.
            ClipItem At(string s) => store.Items[int.Parse(s)];

            foreach (var raw in args)
            {
                int eq = raw.IndexOf('=');
                // eq > 0 means an argument that starts with '=' is taken whole as the key; keys
                // are lower-cased but values keep their case.
                string k = eq > 0 ? raw.Substring(0, eq).ToLowerInvariant() : raw.ToLowerInvariant();
                string val = eq > 0 ? raw.Substring(eq + 1) : "";
                try
                {
                    switch (k)
                    {
                        case "log": logPath = val; break;
                        case "expect":
                        {
                            // expect=이름|기대값 — 앞에서 기록한 값과 비교한다.
                            var p = val.Split(new[] { '|' }, 2);
                            // The split is limited to two parts, so expect=item0|T|abc compares
                            // item0 against "T|abc". An unrecorded name leaves got null, which
                            // never equals want because want is at least an empty string.
                            vals.TryGetValue(p[0], out string got);
                            string want = p.Length > 1 ? p[1] : "";
                            bool ok = got == want;
                            sb.AppendLine((ok ? "OK\t" : "FAIL\t") + p[0] + "\twant=" + want + "\tgot=" + got);
                            if (!ok) fail++;
                            break;
                        }
                        case "cap": store = new ClipStore(int.Parse(val)); break;
                        case "itemcap": Clip.ItemCap = long.Parse(val); break;

                        // Set throws when the clipboard write fails, turning the step into an
                        // ERROR line and a failure.
                        case "settext": Set(owner.Handle, Clip.TextOnly(Un(val))); break;
                        case "sethtml": Set(owner.Handle, Clip.TextOnly(Un(val))
                                .Concat(new[] { Named("HTML Format",
                                    System.Text.Encoding.UTF8.GetBytes(CfHtml("<b>" + Un(val) + "</b>"))) })); break;
                        // Unlike the other setters, the RTF body uses the raw value, not the
                        // unescaped one, and ends with a NUL byte.
                        case "setrtf": Set(owner.Handle, Clip.TextOnly(Un(val))
                                .Concat(new[] { Named("Rich Text Format",
                                    System.Text.Encoding.ASCII.GetBytes("{\\rtf1\\ansi{\\b " + val + "}}\0")) })); break;
                        // The exclusion marker is one zero byte; the history flag below is a
                        // four-byte zero integer.
                        case "setexclude": Set(owner.Handle, Clip.TextOnly(Un(val))
                                .Concat(new[] { Named("ExcludeClipboardContentFromMonitorProcessing", new byte[1]) })); break;
                        case "sethistoff": Set(owner.Handle, Clip.TextOnly(Un(val))
                                .Concat(new[] { Named("CanIncludeInClipboardHistory", BitConverter.GetBytes(0)) })); break;
                        case "settable":
                        {
                            // Rows come from the CRLFs that Un produces and cells from tabs, so
                            // settable=a\tb\nc builds a two-row table with cells a, b and c.
                            var rows = Un(val).Split(new[] { "\r\n" }, StringSplitOptions.None);
                            string html = "<table>" + string.Concat(rows.Select(r =>
                                "<tr>" + string.Concat(r.Split('\t').Select(x => "<td>" + x + "</td>")) + "</tr>")) + "</table>";
                            Set(owner.Handle, Clip.TextOnly(Un(val))
                                .Concat(new[] { Named("HTML Format", System.Text.Encoding.UTF8.GetBytes(CfHtml(html))) }));
                            break;
                        }
                        case "setfiles":
                        case "setcut":
                        {
                            var items = new System.Collections.Generic.List<ClipFormat>();
                            // CF_HDROP is the standard file-drop format; the paths are separated
                            // by ';'.
                            items.Add(new ClipFormat { Id = Clip.CF_HDROP, Name = "#15",
                                                       Data = Clip.MakeDrop(val.Split(';')) });
                            // The drop effect is 2 (move) for setcut and 5 (copy plus link) for
                            // setfiles.
                            items.Add(Named("Preferred DropEffect",
                                BitConverter.GetBytes((k == "setcut") ? 2 : 5)));
                            Set(owner.Handle, items);
                            break;
                        }
                        case "setimage":
                        {
                            // The value is WIDTHxHEIGHT, so "32x16" makes a 32 by 16 bitmap.
                            var p = val.Split('x');
                            using (var bmp = new System.Drawing.Bitmap(int.Parse(p[0]), int.Parse(p[1])))
                            {
                                using (var g = System.Drawing.Graphics.FromImage(bmp))
                                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(196, 86, 18)))
                                {
                                    g.Clear(System.Drawing.Color.FromArgb(31, 58, 104));
                                    g.FillEllipse(brush, 2, 2, bmp.Width / 2, bmp.Height / 2);
                                }
                                // This writes through the WinForms clipboard rather than
                                // Clip.Write, copying the data so it outlives the bitmap and
                                // retrying 10 times 100 ms apart.
                                Clipboard.SetDataObject(new DataObject(DataFormats.Bitmap, bmp), true, 10, 100);
                            }
                            break;
                        }
                        case "ownwrite":
                        {
                            // Writes the stored item through the watcher's own window and hands
                            // the returned sequence number to MarkOwn.
                            uint seq = Clip.Write(watcher.Handle, Clip.Original(At(val)));
                            watcher.MarkOwn(seq);
                            break;
                        }
                        case "recorded": Put("recorded", watcher.Recorded.ToString()); break;
                        case "record":
                        {
                            var rec = Clip.Read(owner.Handle, out bool excluded, false);
                            if (rec != null && !excluded) store.Add(rec);
                            // Reports "excluded" or "none" for a null read. A non-null read that
                            // is flagged excluded is not stored but still reports ok with the
                            // unchanged count.
                            Put("record", rec == null ? (excluded ? "excluded" : "none") : "ok n=" + store.Count);
                            break;
                        }
                        case "resize": Put("resize", store.Resize(int.Parse(val)).ToString()); break;
                        case "drop": Put("drop", store.WouldDrop(int.Parse(val)).ToString()); break;
                        case "dump":
                        {
                            Put("count", store.Count.ToString());
                            for (int i = 0; i < store.Count; i++)
                            {
                                var it = store.Items[i];
                                // Columns are index, kind letters, image size, file count, escaped
                                // text and the format names joined by commas.
                                sb.AppendLine("ITEM\t" + i + "\t" +
                                    Kinds(it) + "\t" + it.ImageSize.Width + "x" + it.ImageSize.Height + "\t" +
                                    (it.HasFiles ? it.Files.Count : 0) + "\t" + Esc(it.Text) + "\t" +
                                    string.Join(",", it.Formats.Select(f => f.Name)));
                                // Saves "kinds|text" as item0, item1 and so on for expect=, for
                                // example item0 = "T|abc" for a plain text entry.
                                vals["item" + i] = Kinds(it) + "|" + Esc(it.Text);
                            }
                            break;
                        }

                        case "plain":
                        {
                            // plain=항목|구분자|모드
                            var p = val.Split('|');
                            // The separator defaults to empty and the mode to Plain, whereas the
                            // other steps default to Original.
                            string gap = p.Length > 1 ? p[1] : "";
                            Put("plain", Esc(Paster.PlainText(At(p[0]),
                                gap, ModeOf(p.Length>2?p[2]:"plain"))));
                            break;
                        }
                        case "save":
                        {
                            // save=항목|폴더|모드 (날짜는 고정)
                            var p = val.Split('|');
                            try
                            {
                                // A fixed timestamp keeps the output the same on every run. An
                                // InvalidOperationException becomes an ERR value instead of a
                                // failure, while other exceptions still reach the outer catch.
                                Put("save", Paster.SaveToFolder(At(p[0]), ModeOf(p.Length > 2 ? p[2] : ""), p[1],
                                    new DateTime(2026, 10, 31, 15, 52, 0)));
                            }
                            catch (InvalidOperationException e) { Put("save", "ERR " + Esc(e.Message)); }
                            break;
                        }
                        // menu=항목|프로그램[|적용할폴더] -> 이름:단축키(x=사용 불가), 이어서 힌트 한 줄
                        case "menu":
                        {
                            var p = val.Split('|');
                            var item = At(p[0]);
                            // A non-empty third part builds a folder target; otherwise the target
                            // carries only the process name, which may be empty.
                            Target tg = (p.Length > 2 && p[2].Length > 0) ? Target.ForFolder(p[2])
                                       : new Target { Process = p.Length > 1 ? p[1] : "" };
                            // Each option appears as name:key, with "(x)" added when it is
                            // disabled.
                            Put("menu", string.Join(",", ChoiceMenu.OptionsFor(item, tg)
                                   .Select(o => o.Name + ":" + o.Key + (o.Enabled ? "" : "(x)"))));
                            Put("menuhint", ChoiceMenu.HintFor(item, tg));
                            if (tg.FileMode) Put("bar", PasteForm.BarHint(tg, item));
                            break;
                        }

                        case "pump":
                        {
                            // 펌핑과 그리기를 번갈아 돌려 창이 제 모양을 그리게 한다.
                            var end = DateTime.Now.AddMilliseconds(int.Parse(val));
                            // Pumps messages in 10 ms steps until the given number of milliseconds
                            // has passed.
                            while (DateTime.Now < end)
                            {
                                Application.DoEvents();
                                Thread.Sleep(10);
                            }
                            break;
                        }
                        case "watch":
                        {
                            watcher = new Watcher(store);
                            // The watcher gets a fresh default Settings each time it asks, so no
                            // saved settings affect the test.
                            watcher.GetSettings = () => new Settings();
                            break;
                        }
                        // Only the value "1" pauses; any other value resumes.
                        case "pause": watcher.Paused = val == "1"; break;
                        case "write":
                        {
                            // write=항목[|모드[|구분자]] — 쓴 뒤가 원래 내용과 같은지
                            var p = val.Split('|');
                            var it = At(p[0]);
                            var mode = ModeOf(p.Length > 1 ? p[1] : "");
                            // Every mode except Original writes plain text only, and the byte
                            // comparison below is skipped for it.
                            bool plain = mode != PasteMode.Original;
                            var items = plain ? Clip.TextOnly(Paster.PlainText(it, p.Length > 2 ? p[2] : "", mode))
                                              : Clip.Original(it);
                            uint seq = Clip.Write(owner.Handle, items);
                            var back = Clip.Read(owner.Handle, out _, true);
                            Clip.Describe(back);
                            var dropOut = back.Get("Preferred DropEffect");
                            // seq shows "ok" unless the write returned 0, and drop shows "-" when
                            // the read-back has no drop-effect format.
                            Put("write", "seq=" + (seq == 0 ? "0" : "ok") + "\tkinds=" + Kinds(back) +
                                "\tn=" + back.Formats.Count + "\tdrop=" + (dropOut == null ? "-" : BitConverter.ToInt32(dropOut.Data, 0).ToString()) +
                                "\ttext=" + Esc(back.Text));
                            if (plain) break;
                            // Counts original formats other than the drop effect that are missing
                            // from the read-back or whose data does not begin with the original
                            // bytes. Comparing only the original length lets 10 original bytes
                            // match 12 read-back bytes when the first 10 agree.
                            int diff = it.Formats.Count(f => f.Name != "Preferred DropEffect" &&
                                !(back.Formats.FirstOrDefault(g => g.Name == f.Name) is ClipFormat match &&
                                  match.Data.Take(f.Data.Length).SequenceEqual(f.Data)));
                            Put("writediff", diff.ToString());
                            break;
                        }

                        case "defaults":
                        {
                            var s = new Settings();
                            Put("defaults", s.Cols + "x" + s.Rows + "\t" + s.Key + "\toursfirst=" + (s.OursFirst ? 1 : 0) +
                                "\tapps=" + string.Join(",", s.OtherApps));
                            break;
                        }
                        // 저장과 불러오기 — 값까지 같아야 한다.
                        case "saveload":
                        {
                            // Saves known values, loads them back and compares Summary and
                            // OtherApps. The step then saves settings with an empty hotkey, so
                            // those are what remain saved afterwards.
                            var want = new Settings { Cols = 5, Rows = 2, OursFirst = false,
                                Key = new Hotkey { Mods = Native.MOD_CONTROL | Native.MOD_ALT, Vk = (uint)Keys.B } };
                            want.OtherApps = new System.Collections.Generic.List<string> { "notepad", "EXCEL" };
                            want.Save();
                            var got = Settings.Load();
                            bool same = got.Summary() == want.Summary() && string.Join(",", got.OtherApps) == string.Join(",", want.OtherApps);
                            Put("saveload", (same ? "same " : "DIFF ") + got.Summary());
                            var none = new Settings { Key = default(Hotkey) };
                            none.Save();
                            Put("savenone", Settings.Load().Key.ToString());
                            // Only a saveload mismatch counts here; savenone is checked only by a
                            // later expect= step.
                            if (!same) fail++;
                            break;
                        }
                        case "hotkey":
                        {
                            var h = Hotkey.Parse(val);
                            // Shows the parsed hotkey, its saved form and whether it is empty.
                            Put("hotkey", h + "\t" + h.Save() + "\tnone=" + (h.None ? 1 : 0));
                            break;
                        }
                        case "autostart":
                        {
                            // Any value other than register or unregister only reports for
                            // explorer and start below, but here only "fix" runs FixIfMoved.
                            if (val == "register") AutoStart.Register();
                            else if (val == "unregister") AutoStart.Unregister();
                            else if (val == "fix") AutoStart.FixIfMoved();
                            Put("autostart", AutoStart.Registered() ?? "(none)");
                            break;
                        }

                        case "explorer":
                        {
                            if (val == "register") ExplorerMenu.Register();
                            else if (val == "unregister") ExplorerMenu.Unregister();
                            else ExplorerMenu.FixIfMoved();
                            Put("explorer", ExplorerMenu.RegisteredCommand() ?? "(none)");
                            break;
                        }
                        case "start":
                        {
                            if (val == "register") StartMenu.Register();
                            else if (val == "unregister") StartMenu.Unregister();
                            else StartMenu.FixIfMoved();
                            Put("start", (StartMenu.RegisteredExe() ?? "(none)") + "\t" + StartMenu.LinkPath);
                            break;
                        }
                        case "elevated":
                            Put("elevated", Native.TargetBlocked(owner.Handle) ? "1" : "0");
                            break;
                        // source=항목|보낸앱 - 항목의 보낸 앱을 바꾼다.
                        case "source":
                            // A value without '|' makes sp[1] throw, and that is counted as a
                            // failure.
                            var sp = val.Split('|');
                            At(sp[0]).Source = sp[1]; break;

                        default:
                            // Unknown steps are reported and counted as failures rather than
                            // skipped.
                            sb.AppendLine("unknown " + raw); fail++; break;
                    }
                }
                catch (Exception e) { sb.AppendLine("ERROR " + raw + ": " + e.GetType().Name + " " + e.Message); fail++; }
            }

            watcher?.Dispose();
            // Mono's X11 layer throws here for a window that is not a control; the process ends anyway.
            try { owner.DestroyHandle(); } catch (InvalidCastException) { }

            // The log is written only at the end, so log= can appear anywhere and the last one
            // wins; it is UTF-8 without a byte-order mark.
            sb.AppendLine("BAD\t" + fail);
            if (logPath != null)
                System.IO.File.WriteAllText(logPath, sb.ToString(), new System.Text.UTF8Encoding(false));
            return fail;
        }

        // 항목에 든 종류를 글자로 나타낸다.
        private static string Kinds(ClipItem x) =>
            (x.HasText ? "T" : "") + (x.HasImage ? "I" : "") + (x.HasFiles ? "F" : "") +
            (x.Rich ? "R" : "") + (x.Table ? "B" : "") + (x.Partial ? "P" : "");
        /// <summary>
        /// Each call registers the name to get its id; registering the same name again gives the
        /// same id.
        /// </summary>
        private static ClipFormat Named(string name, byte[] data) =>
            new ClipFormat { Id = Native.RegisterClipboardFormat(name), Name = name, Data = data };

        private static void Set(IntPtr h, System.Collections.Generic.IEnumerable<ClipFormat> f)
        {
            // Clip.Write returns 0 on failure, which becomes an exception so the step counts as
            // failed.
            if (Clip.Write(h, f.ToList()) == 0) throw new Exception("clipboard busy");
        }

        // HTML 클립보드 형식의 머리말을 붙인다(시작/끝 위치는 바이트 단위).
        private static string CfHtml(string fragment)
        {
            string pre = "<html><body><!--StartFragment-->";
            string post = "<!--EndFragment--></body></html>";
            const string tmpl = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            // D10 pads every number to ten digits, so a header formatted with zeros has the same
            // length as the final one. It is ASCII, so 105 characters is also 105 bytes.
            int hdr = string.Format(tmpl, 0, 0, 0, 0).Length;
            // With ASCII fragment "<b>ab</b>" the offsets are: the 32-byte prefix gives a fragment
            // start of 137, 9 fragment bytes give an end of 146, and the 32-byte suffix gives an
            // overall end of 178.
            int s = hdr + System.Text.Encoding.UTF8.GetByteCount(pre);
            int e = s + System.Text.Encoding.UTF8.GetByteCount(fragment);
            int end = e + System.Text.Encoding.UTF8.GetByteCount(post);
            return string.Format(tmpl, hdr, end, s, e) + pre + fragment + post;
        }
    }
}
