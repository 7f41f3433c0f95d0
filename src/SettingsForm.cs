/*
 * Builds the settings window, which edits a Settings object and applies it to the running App only
 * when the confirm button runs Apply. While the hotkey box has focus, the live hotkey is released
 * through TryHotkey(default) so the user can press the current combination. It is re-registered
 * when focus leaves or the window closes. Grid size, program list and hotkey wait in the controls
 * and the local apps copy until Apply commits them. The pause, clear-all, Explorer and Start menu
 * buttons act at once, and RefreshButtons re-reads their state. HotkeyBox turns key presses into a
 * Hotkey, AppListForm edits the program list, and WarnDialog confirms a capacity change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MultiClipboard;

/// <summary>설정 창.</summary>
internal class SettingsForm : Form
{
    private readonly Settings s;
    private readonly App app;
    private readonly ToolTip tip = new ToolTip();

    /// <summary>
    /// Control fields are assigned in Build, which the constructor calls; null! only silences
    /// nullability warnings until then.
    /// </summary>
    private HotkeyBox keyBox = null!;
    private RadioButton rOurs = null!, rOthers = null!;
    private Button btnApps = null!;
    private ComboBox cCols = null!, cRows = null!;
    private Label lTotal = null!;
    private CheckBox chkAuto = null!;
    private Button btnPause = null!;
    private RoundButton menuReg = null!, startReg = null!;
    private Button menuUn = null!, startUn = null!;
    private List<string> apps;

    public SettingsForm(App app, Settings s)
    {
        this.app = app;
        this.s = s;
        // ToList takes a copy, so list edits made through AppListForm reach the settings only when
        // Apply assigns it back; closing without confirming discards them.
        apps = s.OtherApps.ToList();

        // Layout stays suspended while Build adds every control, then runs once in ResumeLayout
        // and PerformLayout.
        SuspendLayout();
        Ui.AutoScale(this);
        Text = "Orin Multi Clipboard 설정 " + AppInfo.VersionText;
        Icon = AppInfo.AppIcon;
        Font = Ui.Font;
        BackColor = AppInfo.Back;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;            // 최소화는 둔다
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 452);

        Build();
        ResumeLayout(false);
        PerformLayout();
        // Must run after Build, because it reads menuReg, startReg, btnPause and the unregister
        // buttons that Build creates.
        RefreshButtons();
    }

    /// <summary>
    /// Adds a fixed-width panel to the form at vertical offset y with height h. The Paint handler
    /// draws a one-pixel border, and Width - 1 and Height - 1 keep the right and bottom edges
    /// inside the panel.
    /// </summary>
    private Panel Group(int y, int h)
    {
        var p = new Panel { Location = new Point(14, y), Size = new Size(592, h), BackColor = Color.FromArgb(249, 249, 249) };
        p.Paint += (_, e) => { using (var pen = new Pen(Color.FromArgb(220, 220, 220))) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); };
        Controls.Add(p);
        return p;
    }

    /// <summary>
    /// Null font or colour arguments fall back to the default font and dark grey; the transparent
    /// background lets the group panel colour show through.
    /// </summary>
    private static Label Lbl(Control parent, string text, int x, int y, Font? f = null, Color? c = null)
    {
        var l = new Label { Text = text, AutoSize = true, Location = new Point(x, y) };
        l.Font = f ?? Ui.Font;
        l.ForeColor = c ?? Color.FromArgb(51, 51, 51);
        l.BackColor = Color.Transparent;
        parent.Controls.Add(l);
        return l;
    }

    private static Button Btn(Control parent, string text, int x, int y, int w, int h = 28)
    {
        var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), UseVisualStyleBackColor = true };
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// A one-pixel-high label serves as the divider drawn across a group.
    /// </summary>
    private static void Line(Control parent, int y) => parent.Controls.Add(new Label
    {
        Location = new Point(10, y), Size = new Size(572, 1), BackColor = Color.FromArgb(232, 232, 232),
    });

    private void Build()
    {
        var bold = new Font("맑은 고딕", 9.0f, FontStyle.Bold);

        // --- 그룹 1: 단축키 ---
        var g1 = Group(12, 136);
        Lbl(g1, "단축키", 14, 15, bold);
        keyBox = new HotkeyBox { Location = new Point(118, 11), Size = new Size(150, 25), Value = s.Key };
        g1.Controls.Add(keyBox);
        keyBox.Enter += (_, _) => app.TryHotkey(default(Hotkey));   // 바꾸는 동안은 켜진 키도 꺼 두어야 새 키를 눌러 볼 수 있다
        // Skips re-registering once the form is disposed; the FormClosed handler below covers the
        // close path instead.
        keyBox.Leave += (_, _) => { if (!IsDisposed) app.TryHotkey(s.Key); };
        // After a successful Apply, s.Key already holds the new key, so this registers the saved
        // choice in either case.
        FormClosed += (_, _) => app.TryHotkey(s.Key);           // 저장 전에 닫아도 키를 되살린다
        var none = Btn(g1, "단축키 없애기", 276, 10, 104);
        // Setting the default Hotkey means no hotkey; refocusing the box keeps the live key
        // released until focus leaves.
        none.Click += (_, _) => { keyBox.Value = default(Hotkey); keyBox.Focus(); };
        tip.SetToolTip(none, "단축키를 쓰지 않습니다. 시계 옆 아이콘이나 탐색기 우클릭으로 부르세요");
        Lbl(g1, "칸을 누르고 새 키를 누르세요", 388, 15, Ui.Small, AppInfo.Dim);

        Line(g1, 44);
        Lbl(g1, "단축키 우선", 14, 56, bold);
        rOurs = new RadioButton { Text = "우리 프로그램 우선", AutoSize = true, Location = new Point(118, 54), Checked = s.OursFirst, BackColor = Color.Transparent };
        rOthers = new RadioButton { Text = "윈도우·다른 프로그램 우선", AutoSize = true, Location = new Point(258, 54), Checked = !s.OursFirst, BackColor = Color.Transparent };
        g1.Controls.Add(rOurs);
        g1.Controls.Add(rOthers);
        btnApps = Btn(g1, "프로그램 목록", 466, 51, 112);
        btnApps.Click += (_, _) => EditApps();
        tip.SetToolTip(btnApps, "이 프로그램 창에서는 같은 단축키를 그 프로그램 기능으로 넘깁니다");
        // The program list only matters when other programs take priority, so the button follows
        // that radio button.
        rOthers.CheckedChanged += (_, _) => btnApps.Enabled = rOthers.Checked;
        // Checked was set in the initializer before the handler was attached, so the starting
        // state has to be set by hand.
        btnApps.Enabled = rOthers.Checked;

        Line(g1, 84);
        Lbl(g1, "칸 수", 14, 96, bold);
        Lbl(g1, "가로", 118, 96);
        // Each combo offers 2 to 5 and preselects the saved value.
        cCols = Combo(g1, 152, 92, s.Cols);
        Lbl(g1, "× 세로", 206, 96);
        cRows = Combo(g1, 254, 92, s.Rows);
        lTotal = Lbl(g1, "", 310, 96, bold);
        Lbl(g1, "(2×2 ~ 5×5)", 372, 96, Ui.Small, AppInfo.Dim);
        Lbl(g1, "⚠ 칸이 많아질수록 메모리를 많이 먹습니다", 118, 116, Ui.Small, AppInfo.AccentDark);
        cCols.SelectedIndexChanged += (_, _) => ShowTotal();
        cRows.SelectedIndexChanged += (_, _) => ShowTotal();
        // The selections were made before the handlers were attached, so the total label is filled
        // once here.
        ShowTotal();

        // --- 그룹 2: 저장·기록 ---
        var g2 = Group(158, 120);
        // Shows the actual registration state rather than a saved flag; Apply registers or
        // unregisters to match the box.
        chkAuto = new CheckBox { Text = "윈도우 시작 때 자동 실행", AutoSize = true, Location = new Point(14, 11), Checked = AutoStart.IsRegistered, BackColor = Color.Transparent };
        g2.Controls.Add(chkAuto);

        Line(g2, 40);
        Lbl(g2, "보관", 14, 52, bold);
        Lbl(g2, "PC를 끄거나 [끝내기]를 하면 모두 지워집니다(파일로 저장 안 함)", 118, 52, Ui.Small, AppInfo.Dim);

        Line(g2, 78);
        Lbl(g2, "기록", 14, 91, bold);
        btnPause = Btn(g2, "", 118, 85, 110);
        // Pausing takes effect immediately rather than on Apply, then the button text is refreshed
        // to the new state.
        btnPause.Click += (_, _) => { app.SetPaused(!app.Paused); RefreshButtons(); };
        // Clearing happens as soon as the user confirms, so closing the window afterwards does not
        // undo it.
        Btn(g2, "모두 지우기", 234, 85, 96).Click += (_, _) =>
        {
            if (MessageBox.Show(this, "저장해 둔 칸을 모두 지울까요?", "Orin Multi Clipboard",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) app.Store.Clear();
        };
        Lbl(g2, "비밀번호 프로그램 복사는 기록 안 함", 340, 91, Ui.Small, AppInfo.Dim);

        // --- 그룹 3: 등록 ---
        var g3 = Group(288, 86);
        Lbl(g3, "탐색기 우클릭", 14, 15, bold);
        menuReg = Soft(g3, "등록", 118, 9);
        menuUn = Btn(g3, "해제", 186, 9, 62, 30);
        Lbl(g3, "빈 곳 우클릭 → 파일로 저장 (윈도우 11: 추가 옵션 표시)", 256, 15, Ui.Small, AppInfo.Dim);
        // A failed registration is reported through Fail, and RefreshButtons runs either way so
        // the buttons reflect what is really registered.
        menuReg.Click += (_, _) => { try { ExplorerMenu.Register(); } catch (Exception ex) { Fail(ex); } RefreshButtons(); };
        menuUn.Click += (_, _) => { ExplorerMenu.Unregister(); RefreshButtons(); };

        Line(g3, 46);
        Lbl(g3, "시작 메뉴", 14, 58, bold);
        startReg = Soft(g3, "등록", 118, 51);
        startUn = Btn(g3, "해제", 186, 51, 62, 30);
        startReg.Click += (_, _) => { try { StartMenu.Register(); } catch (Exception ex) { Fail(ex); } RefreshButtons(); };
        startUn.Click += (_, _) => { StartMenu.Unregister(); RefreshButtons(); };

        // --- 아래 줄 ---
        var logo = Ui.LogoBox(tip, 34);
        logo.Location = new Point(16, 398);
        Controls.Add(logo);
        var ok = Ui.AccentButton("확인", 92, 34);
        ok.Location = new Point(514, 396);
        // The window closes only if Apply reaches its end; a cancelled warning or a taken key
        // keeps it open.
        ok.Click += (_, _) => Apply();
        var rep = Ui.OutlineButton("오류 신고", 92, 34);
        rep.Location = new Point(414, 396);
        rep.Click += (_, _) => app.ShowReport();
        var howto = new Button { Text = "사용 안내", Size = new Size(92, 30), Location = new Point(314, 398), UseVisualStyleBackColor = true };
        howto.Click += (_, _) => Ui.OpenUrl("https://orin.example/apps/multiclip/#howto");
        Controls.Add(howto);
        Controls.Add(rep);
        Controls.Add(ok);
        AcceptButton = null;                       // 여럿이면 엔터를 받지 않는다
        Shown += (_, _) => ok.Focus();             // 창이 뜨면 확인 버튼에 포커스
    }

    /// <summary>
    /// A drop-down list, so only the four entries 2 to 5 can be chosen, never typed.
    /// </summary>
    private static ComboBox Combo(Control parent, int x, int y, int value)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Size = new Size(46, 23) };
        for (int i = 2; i <= 5; i++) c.Items.Add(i.ToString());
        c.SelectedItem = value.ToString();
        parent.Controls.Add(c);
        return c;
    }

    /// <summary>등록 버튼으로 쓰는 둥근 버튼.</summary>
    private static RoundButton Soft(Control parent, string text, int x, int y)
    {
        var b = new RoundButton { Text = text, Location = new Point(x, y), Size = new Size(62, 30), Look = ButtonLook.Native };
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Both properties parse the selected text, so capacity ranges from 2×2 = 4 to 5×5 = 25.
    /// </summary>
    private int Cols => int.Parse((string)cCols.SelectedItem!);
    private int Rows => int.Parse((string)cRows.SelectedItem!);

    /// <summary>
    /// For example, 3 across and 4 down shows "= 12칸".
    /// </summary>
    private void ShowTotal() => lTotal.Text = $"= {Cols * Rows}칸";

    /// <summary>
    /// Registration is read from disk on every call. A registered item shows its register button in
    /// the checked look and enables its unregister button; an unregistered one does the opposite.
    /// </summary>
    private void RefreshButtons()
    {
        bool menuOn = ExplorerMenu.IsRegistered, startOn = StartMenu.IsRegistered;
        menuReg.Look = menuOn ? ButtonLook.NativeChecked : ButtonLook.Native;
        menuUn.Enabled = menuOn;
        startReg.Look = startOn ? ButtonLook.NativeChecked : ButtonLook.Native;
        startUn.Enabled = startOn;
        tip.SetToolTip(menuReg, menuOn ? "등록됨 (누르면 이 exe로 다시 등록)" : "바탕 화면·폴더 빈 곳 우클릭에 [Orin 멀티 붙여넣기]를 넣습니다");
        tip.SetToolTip(startReg, startOn ? "등록됨 (누르면 이 exe로 다시 등록)" : "시작 메뉴 Orin Labs 폴더에 넣습니다");
        btnPause.Text = app.Paused ? "기록 다시 시작" : "기록 잠시 멈춤";
    }

    /// <summary>
    /// Shared warning box for the two register buttons, showing the exception message.
    /// </summary>
    private void Fail(Exception ex) => MessageBox.Show(this, "등록하지 못했습니다.\n" + ex.Message,
        "Orin Multi Clipboard", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private void EditApps()
    {
        using var dlg = new AppListForm(apps);
        // Result is only taken on OK; a cancel keeps the previous list in apps.
        if (dlg.ShowDialog(this) == DialogResult.OK) apps = dlg.Result!;
    }

    /// <summary>
    /// Order matters: confirm the capacity change, then try the hotkey, and only then write
    /// settings, resize the store, set autostart, save and close. Both early returns leave s
    /// unchanged.
    /// </summary>
    private void Apply()
    {
        int cap = Cols * Rows;
        if (cap != s.Capacity)
        {
            // The count of stored entries that would not fit in cap, shown in WarnDialog as the
            // number to be removed.
            int drop = app.Store.WouldDrop(cap);
            // 10칸 이상이거나 깎일 때는 한 번 더 묻는다. 그 밖의 늘림은 조용히
            if (cap >= 10 || drop > 0)
            {
                using var w = new WarnDialog(Cols, Rows, drop);
                if (w.ShowDialog(this) != DialogResult.OK) return;
            }
        }
        Hotkey key = keyBox.Value;
        // An empty key skips registration; otherwise a false return from TryHotkey is treated as
        // the key being in use elsewhere.
        if (!key.None && !app.TryHotkey(key))
        {
            MessageBox.Show(this, $"{key} 키는 다른 프로그램이 이미 쓰고 있습니다.\n다른 키를 골라 주세요.",
                "Orin Multi Clipboard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Re-registers the saved key before returning, since the attempt above left the old
            // one inactive.
            app.TryHotkey(s.Key);
            return;
        }
        s.Key = key;
        // Needed because the attempt above is skipped for an empty key, while the old key may
        // still be active after the box gave it back on Leave.
        if (key.None) app.TryHotkey(key);                 // 없음이면 떼어 낸다
        s.OursFirst = rOurs.Checked;
        s.OtherApps = apps;
        s.Cols = Cols;
        s.Rows = Rows;
        // s.Capacity is read only after Cols and Rows are assigned.
        app.Store.Resize(s.Capacity);
        // Autostart errors are swallowed so the settings are still saved and the window still
        // closes.
        try
        {
            // 체크 상태에 맞춰 등록하거나 지운다
            if (chkAuto.Checked) AutoStart.Register(); else AutoStart.Unregister();
        }
        catch (Exception) { }
        // Close then fires FormClosed, which registers the newly saved key.
        s.Save();
        Close();
    }
}

/// <summary>단축키를 누르는 텍스트 상자.</summary>
internal class HotkeyBox : TextBox
{
    /// <summary>
    /// The last accepted key; Text can show temporary hints while this stays unchanged.
    /// </summary>
    private Hotkey value;
    public HotkeyBox()
    {
        // With ReadOnly set and shortcuts turned off, typing and pasting cannot edit the text;
        // only the key handling below sets it.
        ReadOnly = true;
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        ShortcutsEnabled = false;
        TextAlign = HorizontalAlignment.Center;
    }

    /// <summary>빈 값 = 단축키 없음.</summary>
    public Hotkey Value { get => value; set { this.value = value; Text = value.ToString(); } }

    /// <summary>
    /// Takes every key before the text box does and returns true to consume it. Tab and Escape pass
    /// through so focus can still move, and a lone modifier only shows a partial hint.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Masks off the modifier bits, leaving just the key that was pressed.
        Keys code = keyData & Keys.KeyCode;
        if (code == Keys.Tab || code == Keys.Escape) return base.ProcessCmdKey(ref msg, keyData);
        if (code == Keys.ControlKey || code == Keys.ShiftKey || code == Keys.Menu
            || code == Keys.LWin || code == Keys.RWin)
        {
            // For example, holding Ctrl and Shift shows "Ctrl + Shift + …" until another key or a
            // key release.
            Text = Mods(keyData) + " + …"; return true;
        }
        uint flags = 0;
        if ((keyData & Keys.Control) != 0) flags |= Native.MOD_CONTROL;
        if ((keyData & Keys.Shift) != 0) flags |= Native.MOD_SHIFT;
        if ((keyData & Keys.Alt) != 0) flags |= Native.MOD_ALT;
        // keyData has no Windows-key bit, so the Windows keys are checked through ModifierKeys and
        // the 0x8000 "currently down" bit of GetAsyncKeyState.
        if ((ModifierKeys & Keys.LWin) != 0 || (Native.GetAsyncKeyState((int)Keys.LWin) & 0x8000) != 0
            || (Native.GetAsyncKeyState((int)Keys.RWin) & 0x8000) != 0) flags |= Native.MOD_WIN;
        // Rejects keys with no modifier or with Shift alone: Shift+A is refused, while Ctrl+A or
        // Shift+Alt+A is accepted.
        if (flags == 0 || flags == Native.MOD_SHIFT) { Text = "Ctrl·Alt와 같이 누르세요"; return true; }
        Value = new Hotkey { Mods = flags, Vk = (uint)code };
        return true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // When a hint is showing on release, the text returns to the stored key.
        if (Text.EndsWith("…") || Text.StartsWith("Ctrl·Alt")) Text = value.ToString();
    }

    /// <summary>
    /// 떠날 때는 보던 값으로 돌린다.
    /// </summary>
    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        Text = value.ToString();
    }

    /// <summary>
    /// The modifier-only keys that reach here are Ctrl, Shift, Alt or a Windows key, so when none
    /// of the first three bits is set the held key is taken as Win.
    /// </summary>
    private static string Mods(Keys k)
    {
        var parts = new List<string>();
        if ((k & Keys.Control) != 0) parts.Add("Ctrl");
        if ((k & Keys.Shift) != 0) parts.Add("Shift");
        if ((k & Keys.Alt) != 0) parts.Add("Alt");
        return parts.Count == 0 ? "Win" : string.Join(" + ", parts);
    }
}

/// <summary>프로그램 이름을 한 줄에 하나씩 적는 창.</summary>
internal class AppListForm : Form
{
    private readonly TextBox box;
    /// <summary>
    /// Stays null unless the OK button was clicked.
    /// </summary>
    public List<string>? Result;

    public AppListForm(List<string> apps)
    {
        SuspendLayout();
        Ui.AutoScale(this);
        Text = "프로그램 목록 - Orin Multi Clipboard";
        Icon = AppInfo.AppIcon;
        Font = Ui.Font;
        BackColor = AppInfo.Back;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 340);

        Controls.Add(new Label
        {
            Text = "이 프로그램 창에서는 단축키를 그 프로그램 기능으로 넘깁니다.\n한 줄에 하나씩 프로그램 이름(예: EXCEL, chrome)을 적으세요.",
            AutoSize = true, Location = new Point(14, 12),
        });
        box = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical,
            Location = new Point(14, 56), Size = new Size(352, 222),
            Text = string.Join(Environment.NewLine, apps),
        };
        Controls.Add(box);

        var back = new Button { Text = "처음 값", Location = new Point(14, 294), Size = new Size(80, 30), UseVisualStyleBackColor = true };
        // Only refills the text box with the defaults; nothing is kept unless OK follows.
        back.Click += (_, _) => box.Text = string.Join(Environment.NewLine, Settings.DefaultApps());
        // The button's DialogResult closes the dialog after its Click handler runs, so Result is
        // set before ShowDialog returns OK.
        var ok = new Button { Text = "확인", Location = new Point(200, 294), Size = new Size(80, 30), UseVisualStyleBackColor = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "취소", Location = new Point(286, 294), Size = new Size(80, 30), UseVisualStyleBackColor = true, DialogResult = DialogResult.Cancel };
        // Lines are trimmed, blanks dropped, a trailing ".exe" cut in any case, and duplicates
        // removed ignoring case while keeping the first. Example: " EXCEL.exe", "", "excel",
        // "chrome" gives EXCEL and chrome.
        ok.Click += (_, _) => Result = box.Lines
            .Select(x => x.Trim()).Where(x => x.Length > 0)
            .Select(x => x.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? x.Substring(0, x.Length - 4) : x)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        Controls.Add(back);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = null;            // 여럿이면 엔터를 받지 않는다
        // Escape cancels, leaving Result null.
        CancelButton = cancel;
        ResumeLayout(false);
        PerformLayout();
    }
}

/// <summary>칸 수 경고 + 그림.</summary>
internal class WarnDialog : Form
{
    /// <summary>
    /// drop is the number of stored entries that will be removed; zero still mentions that
    /// shrinking removes the oldest ones.
    /// </summary>
    public WarnDialog(int cols, int rows, int drop)
    {
        SuspendLayout();
        Ui.AutoScale(this);
        Text = "Orin Multi Clipboard";
        Icon = AppInfo.AppIcon;
        Font = Ui.Font;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        TopMost = true;
        ClientSize = new Size(440, 176);

        var icon = new PictureBox { Image = SystemIcons.Warning.ToBitmap(), Location = new Point(18, 18), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
        // The memory warning uses the same threshold of 10 as Apply, so 2×5 counts as big.
        bool big = cols * rows >= 10;
        string msg = $"칸을 {cols} × {rows} = {cols * rows}칸으로 바꿉니다.\n"
                   + (big ? "칸이 많을수록 메모리를 많이 먹습니다.\n사진이 많으면 수백 MB까지 쓸 수 있습니다.\n" : "")
                   + (drop > 0 ? $"넘치는 오래된 칸 {drop}개가 지워집니다." : "줄일 때는 넘치는 오래된 칸이 지워집니다.");

        var label = new Label { Text = msg, AutoSize = true, Location = new Point(62, 18), MaximumSize = new Size(360, 0) };

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(236, 236, 236) };
        var ok = Ui.AccentButton("바꾸기", 92, 32);
        ok.Location = new Point(236, 12);
        ok.DialogResult = DialogResult.OK;
        var cancel = new Button { Text = "취소", Size = new Size(92, 30), Location = new Point(334, 13), UseVisualStyleBackColor = true, DialogResult = DialogResult.Cancel };
        bar.Controls.Add(ok);
        bar.Controls.Add(cancel);

        Controls.Add(icon);
        Controls.Add(label);
        Controls.Add(bar);
        // Unlike the other two windows, Enter confirms the change here.
        AcceptButton = ok;
        CancelButton = cancel;
        ResumeLayout(false);
        PerformLayout();
    }
}
