/*
 * Runs the tray-resident program. The constructor loads settings, builds the clip store, the paste
 * popup and the clipboard watcher, wires their events, and then puts up the tray icon and menu.
 * Hotkey presses, tray clicks, menu items and text commands all lead to ShowPaste, which toggles
 * the popup for a target window or folder. A choice made in the popup comes back through DoPaste,
 * which either writes a file into a folder or pastes into a window through Paster. The popup and
 * the watcher read the one shared Settings object through callbacks, and Quit tears down the tray
 * and the watcher before ending the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MultiClipboard
{
    /// <summary>
    /// It derives from ApplicationContext so the message loop runs without a main form, and
    /// ExitThread in Quit ends that loop.
    /// </summary>
    internal class App : ApplicationContext
    {
        /// <summary>
        /// The field is readonly, but the object's contents change: the constructor sets flags on
        /// it, and SettingsForm receives this same instance.
        /// </summary>
        public readonly Settings S;
        public readonly ClipStore Store;
        private readonly Watcher watcher;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        private readonly PasteForm paste;
        private readonly Icon iconOn;
        private readonly Icon iconOff;
        private ToolStripMenuItem miPause;
        private SettingsForm settingsForm;
        private ReportForm reportForm;
        /// <summary>
        /// This holds the last version announced by a balloon. It stays null until a newer version
        /// is found, and while it is null a balloon click opens nothing.
        /// </summary>
        private string newVersion;

        /// <summary>
        /// The real flag lives in the watcher, and SetPaused is what changes it.
        /// </summary>
        public bool Paused { get { return watcher.Paused; } }

        // 6시간마다 새 버전 확인
        private readonly Timer updateTimer = new Timer { Interval = 21600000 };

        /// <summary>
        /// manualStart only matters after the first run, where it adds a balloon saying the program
        /// is running.
        /// </summary>
        public App(bool manualStart)
        {
            S = Settings.Load();
            Store = new ClipStore(S.Capacity);
            paste = new PasteForm(Store, () => S);
            // IsOwnWindow lets the watcher tell apart windows that belong to this process.
            watcher = new Watcher(Store) { GetSettings = () => S, IsOwnWindow = IsOwn };
            // The watcher passes the foreground window handle, so the paste target is the window
            // that was active when the hotkey was pressed.
            watcher.HotkeyPressed += fg => ShowPaste(Target.Of(fg), Cursor.Position);
            watcher.Command += OnCommand;
            paste.Chosen += (it, mode, t) => DoPaste(it, mode, t);
            paste.OpenSettings += ShowSettings;
            paste.CreateControl();
            // IsOwn compares handles against paste.Handle, so the popup's handle exists before
            // anything is captured.
            _ = paste.Handle; // 핸들을 미리 만든다

            iconOn = AppInfo.IconOfSize(16);
            // This is a dimmed copy of the normal icon, shown while recording is paused.
            iconOff = Gray(iconOn);
            trayMenu = BuildMenu();
            tray = new NotifyIcon { Icon = iconOn, Text = AppInfo.Name, ContextMenuStrip = trayMenu, Visible = true };
            tray.MouseClick += (s, e) =>
            {
                // Only the left button opens the popup, because a right click shows the
                // ContextMenuStrip on its own.
                if (e.Button == MouseButtons.Left)
                    ShowPaste(Target.Of(watcher.LastTarget), Cursor.Position);
            };
            tray.BalloonTipClicked += (s, e) =>
            {
                if (newVersion != null)
                    Ui.OpenUrl(AppInfo.PageUrl);
            };

            // SetHotkey returns false when the key cannot be registered. The program still starts
            // without a hotkey and only warns.
            if (!watcher.SetHotkey(S.Key))
                Balloon(string.Format("{0} 키를 다른 프로그램이 쓰고 있어 단축키를 쓸 수 없습니다. [설정]에서 다른 키를 골라 주세요.", S.Key), ToolTipIcon.Warning);

            AutoStart.FixIfMoved();
            ExplorerMenu.FixIfMoved();
            StartMenu.FixIfMoved();

            // Auto-start registration is tried once. A failure is swallowed and the flag is set
            // anyway, so it is not tried again on later starts.
            if (!S.AutoStartAsked)
            {
                try { AutoStart.Register(); }
                catch { }
                S.AutoStartAsked = true;
            }

            if (!S.FirstRunDone)
            {
                S.FirstRunDone = true;
                // The wording depends on whether a hotkey is set: with S.Key.None the text tells
                // the user to click the icon instead.
                string how = !S.Key.None ? S.Key.ToString() + "를 누르면" : "아이콘을 누르면";
                Balloon(string.Format("시계 옆에 숨어서 복사한 것을 {0}칸까지 기억합니다.\n{1} 골라서 붙여 넣을 수 있습니다.\n아이콘이 [^] 안에 숨어 있으면 작업 표시줄로 끌어다 놓으세요.", S.Capacity, how), ToolTipIcon.Info);
            }
            else if (manualStart)
            {
                Balloon(AppInfo.Name + "가 시계 옆에서 실행 중입니다.", ToolTipIcon.Info);
            }
            // Saving here makes the AutoStartAsked and FirstRunDone flags persist. It runs on
            // every start.
            S.Save();

            updateTimer.Tick += (s, e) => CheckUpdate();
            updateTimer.Start();
            // The repeating timer's first tick comes only after its full interval, so this
            // one-shot timer checks 15 seconds after start and then stops and disposes itself.
            Timer first = new Timer { Interval = 15000 };
            first.Tick += (s, e) =>
            {
                first.Stop();
                first.Dispose();
                CheckUpdate();
            };
            first.Start();
        }

        /// <summary>
        /// This returns true for the popup window or for any window whose process id matches this
        /// process.
        /// </summary>
        private bool IsOwn(IntPtr h)
        {
            if (h == paste.Handle) return true;
            return (int)Native.PidOf(h) == Process.GetCurrentProcess().Id;
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip { Font = Ui.Font, ShowImageMargin = true };
            ToolStripMenuItem miPaste = new ToolStripMenuItem(AppInfo.Title, AppInfo.IconOfSize(16).ToBitmap(),
                (s, e) => ShowPaste(Target.Of(watcher.LastTarget), Cursor.Position)) { Font = Ui.Bold };
            menu.Opening += (s, e) =>
            {
                // The shortcut text is rebuilt each time the menu opens, so a key changed in
                // settings shows without rebuilding the menu. Spaces are removed to keep it
                // compact.
                miPaste.ShortcutKeyDisplayString = S.Key.None ? "" : S.Key.ToString().Replace(" ", "");
            };
            miPaste.ShowShortcutKeys = true;
            menu.Items.Add(miPaste);
            menu.Items.Add(new ToolStripSeparator());
            // miPause is kept in a field so that SetPaused can relabel it.
            miPause = new ToolStripMenuItem("기록 잠시 멈춤", null, (s, e) => SetPaused(!Paused));
            menu.Items.Add(miPause);
            menu.Items.Add(new ToolStripMenuItem("모두 지우기", null, (s, e) => Store.Clear()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("설정", null, (s, e) => ShowSettings()));
            menu.Items.Add(new ToolStripMenuItem("사용 안내", null, (s, e) => Ui.OpenUrl(AppInfo.HowtoUrl)));
            menu.Items.Add(new ToolStripMenuItem("오류 신고", null, (s, e) => ShowReport()));
            menu.Items.Add(new ToolStripMenuItem("홈페이지", null, (s, e) => Ui.OpenUrl(AppInfo.HomeUrl)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("끝내기", null, (s, e) => Quit()));
            return menu;
        }

        /// <summary>
        /// This keeps the watcher, the menu label, the tray icon and tooltip, and the popup's
        /// paused view in step, so pausing should always go through here.
        /// </summary>
        public void SetPaused(bool p)
        {
            watcher.Paused = p;
            miPause.Text = p ? "기록 다시 시작" : "기록 잠시 멈춤";
            tray.Icon = p ? iconOff : iconOn;
            tray.Text = p ? AppInfo.Name + " (기록 멈춤)" : AppInfo.Name;
            paste.PausedView = p;
        }

        public bool TryHotkey(Hotkey k)
        {
            // This returns false when the key could not be registered, the same result the
            // constructor checks.
            return watcher.SetHotkey(k);
        }

        private void ShowPaste(Target t, Point at)
        {
            // The method toggles: if the popup is already showing, any trigger hides it instead of
            // retargeting it, so pressing the hotkey twice closes the popup.
            if (paste.Visible)
            {
                paste.HideAll();
                return;
            }
            paste.ShowFor(t, at);
        }

        /// <summary>
        /// Because this is async void, every failure has to be caught here. An
        /// InvalidOperationException is shown as a plain user message, and any other exception is
        /// also written to the log.
        /// </summary>
        private async void DoPaste(ClipItem it, PasteMode mode, Target t)
        {
            try
            {
                // For a folder target nothing is pasted. The item is saved as a file and the
                // balloon reports the name that was made.
                if (t.FileMode)
                {
                    string made = Paster.SaveToFolder(it, mode, t.Folder, null);
                    Balloon(t.Place + "에 만들었습니다: " + made, ToolTipIcon.Info);
                    return;
                }
                // A non-null result is a warning that is shown, while the paste itself still
                // counts as done.
                string warn = await Paster.PasteAsync(watcher, it, mode, t);
                if (warn != null)
                    Balloon(warn, ToolTipIcon.Warning);
            }
            catch (InvalidOperationException ex)
            {
                Balloon(ex.Message, ToolTipIcon.Warning);
            }
            catch (Exception ex)
            {
                Log.Error("붙여넣기: " + ex.Message);
                Balloon("붙여 넣지 못했습니다: " + ex.Message, ToolTipIcon.Warning);
            }
        }

        public void Run(string cmd)
        {
            // This is a public entry into the same dispatcher that the watcher's Command event
            // uses.
            OnCommand(cmd);
        }

        private void OnCommand(string cmd)
        {
            // A count of 2 keeps any further '|' inside the argument, so "explorer|a|b" gives
            // "explorer" and "a|b".
            string[] parts = cmd.Split(new[] { '|' }, 2);
            switch (parts[0])
            {
                case "explorer":
                    // The popup is hidden first so that ShowPaste opens it for the folder instead
                    // of toggling it closed. A missing path becomes "".
                    paste.HideAll();
                    ShowPaste(Target.ForFolder(parts.Length > 1 ? parts[1] : ""), Cursor.Position);
                    return;
                case "paste":
                    ShowPaste(Target.Of(watcher.LastTarget), Cursor.Position);
                    return;
                case "settings":
                    ShowSettings();
                    return;
                case "menu":
                    int index;
                    // The command is ignored unless the index parses and the popup is showing.
                    if (parts.Length > 1 && int.TryParse(parts[1], out index) && paste.Visible)
                        paste.OpenMenu(index);
                    return;
                case "traymenu":
                    trayMenu.Show(Cursor.Position);
                    return;
                case "warn":
                    // The argument must be three comma-separated integers, and "4,3,0" is used
                    // when none is given. The dialog is modal and blocks until it is closed.
                    string[] nums = (parts.Length > 1 ? parts[1] : "4,3,0").Split(',');
                    using (WarnDialog dlg = new WarnDialog(int.Parse(nums[0]), int.Parse(nums[1]), int.Parse(nums[2])))
                    {
                        dlg.StartPosition = FormStartPosition.CenterScreen;
                        dlg.ShowDialog();
                    }
                    return;
                case "dump":
                    if (parts.Length <= 1) return;
                    // This writes one line per item: index, source, flag letters in the order T I
                    // F R B, then the text. For example, item 0 from EXCEL with text and a table
                    // gives "0 EXCEL TB ...", with tabs between the fields.
                    File.WriteAllLines(parts[1], Store.Items.Select((x, i) => string.Format("{0}\t{1}\t{2}{3}{4}{5}{6}\t{7}",
                        i, x.Source,
                        x.HasText ? "T" : "", x.HasImage ? "I" : "", x.HasFiles ? "F" : "", x.Rich ? "R" : "", x.Table ? "B" : "",
                        (x.Text ?? "").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t"))));
                    return;
                case "hide":
                    paste.HideAll();
                    // Closing the form fires its FormClosed handler, which sets the field back to
                    // null.
                    if (settingsForm != null) settingsForm.Close();
                    return;
                case "quit":
                    Quit();
                    return;
                default:
                    // Any unknown command, including an empty one, opens the settings.
                    ShowSettings();
                    return;
            }
        }

        public void ShowSettings()
        {
            // Only one settings window exists at a time. A live one is restored from minimized and
            // brought forward instead of a second being made.
            if (settingsForm != null && !settingsForm.IsDisposed)
            {
                settingsForm.WindowState = FormWindowState.Normal;
                settingsForm.Activate();
                return;
            }
            settingsForm = new SettingsForm(this, S);
            settingsForm.FormClosed += (s, e) => settingsForm = null;
            settingsForm.Show();
            Native.ForceForeground(settingsForm.Handle);
            settingsForm.Activate();
        }

        public void ShowReport()
        {
            if (reportForm != null && !reportForm.IsDisposed)
            {
                reportForm.Activate();
                return;
            }
            // The report form gets a snapshot of the recent log taken with ToList, so later log
            // entries do not change what it shows.
            reportForm = new ReportForm(S, Log.Recent.ToList(), null);
            reportForm.FormClosed += (s, e) => reportForm = null;
            reportForm.Show();
            reportForm.Activate();
        }

        private void Balloon(string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            // The balloon stays for 5000 ms. Exceptions are swallowed so that a failed notice
            // never breaks its caller.
            try { tray.ShowBalloonTip(5000, AppInfo.Name, text, icon); }
            catch { }
        }

        private async void CheckUpdate()
        {
            string v = await UpdateCheck.NewerVersionAsync();
            // A null result ends quietly, and a version equal to the one already announced is
            // skipped, so the repeating timer does not show the same balloon again.
            if (v == null || v == newVersion) return;
            newVersion = v;
            Balloon("새 버전 V" + v + "이 있습니다. 누르면 홈페이지가 열립니다.", ToolTipIcon.Info);
        }

        /// <summary>멈춤 때 쓸 흐린 회색 아이콘.</summary>
        private static Icon Gray(Icon src)
        {
            // In the matrix, each output R, G and B equals 0.3R + 0.59G + 0.11B, and alpha is
            // scaled by 0.6. For example, an opaque pixel (200,100,0) becomes (119,119,119) with
            // alpha 153.
            using (Bitmap bmp = src.ToBitmap())
            using (Bitmap gray = new Bitmap(bmp.Width, bmp.Height))
            {
                using (Graphics g = Graphics.FromImage(gray))
                {
                    ColorMatrix cm = new ColorMatrix(new[]
                    {
                        new[] { 0.3f, 0.3f, 0.3f, 0f, 0f },
                        new[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
                        new[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
                        new[] { 0f, 0f, 0f, 0.6f, 0f },
                        new[] { 0f, 0f, 0f, 0f, 1f }
                    });
                    ImageAttributes ia = new ImageAttributes();
                    ia.SetColorMatrix(cm);
                    g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, ia);
                }
                return Icon.FromHandle(gray.GetHicon());
            }
        }

        private void Quit()
        {
            // The icon is hidden before it is disposed and the watcher is stopped. Store.Clear
            // then releases the thumbnails before ExitThread ends the message loop.
            tray.Visible = false;
            tray.Dispose();
            watcher.Dispose();
            Store.Clear();
            ExitThread();
        }
    }
}
