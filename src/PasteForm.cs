/*
 * Shows the saved clips as a numbered grid of cells, each drawn with a thumbnail or text and a
 * footer giving kind, source and time. ShowFor sizes the grid from the current settings, clamps it
 * onto the screen and records the target that every hint and option is judged against. A left
 * click or a digit key picks a cell's first enabled paste mode, while a right click opens a menu
 * of all modes. A choice hides the form and raises Chosen with the clip, the mode and that target;
 * Escape or losing focus only hides it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MultiClipboard
{
    // 기억해 둔 칸들을 보여 주고 하나를 고르게 하는 창.
    internal class PasteForm : Form
    {
        private const int CellW = 190, CellH = 120, Gap = 6, BarH = 30, HintH = 26;
        private readonly ClipStore store;
        private readonly Func<Settings> settings;
        private readonly Label bar, hint, pausedLabel;
        private readonly ContextMenuStrip menu = new ContextMenuStrip { Font = Ui.Font };
        private Target target = new Target();
        /// <summary>
        /// hover is the grid index under the pointer, or -1 for none; cols and rows are refreshed
        /// from settings on every ShowFor.
        /// </summary>
        private int cols = 3, rows = 3, hover = -1;
        private bool paused;

        public event Action<ClipItem, PasteMode, Target> Chosen;
        public event Action OpenSettings;

        public PasteForm(ClipStore store, Func<Settings> settings)
        {
            this.store = store;
            this.settings = settings;
            Text = AppInfo.Title;
            Font = Ui.Font;
            BackColor = AppInfo.Back;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            TopMost = true;
            DoubleBuffered = true;

            var top = new Panel { Dock = DockStyle.Top, Height = BarH, BackColor = AppInfo.Navy };
            bar = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            pausedLabel = new Label { Dock = DockStyle.Right, Width = 80, Text = "기록 멈춤", ForeColor = Color.White, BackColor = AppInfo.Bad, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
            var gear = new Button { Dock = DockStyle.Right, Width = 56, Text = "설정", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TabStop = false };
            gear.FlatAppearance.BorderSize = 0;
            gear.Click += (s, e) => { HideAll(); OpenSettings?.Invoke(); };
            top.Controls.Add(bar);
            top.Controls.Add(pausedLabel);
            top.Controls.Add(gear);
            hint = new Label { Dock = DockStyle.Bottom, Height = HintH, ForeColor = AppInfo.Dim, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            Controls.Add(top);
            Controls.Add(hint);

            store.Changed += () => { if (Visible) { Invalidate(); ShowHint(hover); } };
            // The grid hides when it loses focus, except while its own context menu is showing.
            Deactivate += (s, e) => { if (!menu.Visible) HideAll(); };
        }

        public bool PausedView
        {
            get { return paused; }
            set { paused = value; pausedLabel.Visible = value; }
        }

        // 폴더에 저장할 때 막대에 적는 말: 어디에, 무엇으로.
        public static string BarHint(Target t, ClipItem item)
        {
            string what = item == null ? "파일" : item.HasFiles ? "복사한 파일 그대로"
                        : item.HasText ? ".txt 파일" : item.HasImage ? ".png 파일" : "파일";
            return t.Place + "에 저장: " + what;
        }

        public void ShowFor(Target t, Point at)
        {
            target = t;
            var s = settings();
            cols = s.Cols;
            rows = s.Rows;
            // Example with 3 columns and 3 rows: the width is 6 + 3 × 196 = 594 and the height is
            // 30 + 6 + 3 × 126 + 26 = 440.
            ClientSize = new Size(Gap + cols * (CellW + Gap), BarH + Gap + rows * (CellH + Gap) + HintH);
            hover = -1;
            ShowHint(-1);
            var wa = Screen.FromPoint(at).WorkingArea;
            // Puts the top-left corner at the point but clamps it so the form stays inside that
            // screen's working area. When the form is larger than the area, Max wins and keeps the
            // top-left corner visible.
            Location = new Point(Math.Max(wa.Left, Math.Min(at.X, wa.Right - Width)), Math.Max(wa.Top, Math.Min(at.Y, wa.Bottom - Height)));
            TopMost = true;
            Show();
            Activate();
            Invalidate();
        }

        public void HideAll()
        {
            menu.Close();
            Hide();
        }

        /// <summary>
        /// An index is valid only inside the grid and below the store count, so clips beyond the
        /// grid's capacity are never shown or picked; anything else gives null.
        /// </summary>
        private ClipItem ItemAt(int i) { return i >= 0 && i < cols * rows && i < store.Count ? store.Items[i] : null; }

        private Rectangle CellRect(int i)
        {
            // Cells are laid out row by row. Example with 3 columns: i = 4 is column 1, row 1, at
            // x = 6 + 196 = 202 and y = 36 + 126 = 162.
            return new Rectangle(Gap + i % cols * (CellW + Gap), BarH + Gap + i / cols * (CellH + Gap), CellW, CellH);
        }

        private int HitTest(Point p)
        {
            for (int i = 0; i < cols * rows; i++)
                if (CellRect(i).Contains(p)) return i;
            return -1;
        }

        private void ShowHint(int i)
        {
            var item = ItemAt(i);
            // In file mode with no cell under the pointer, the bar describes the first clip, so it
            // still says what saving would produce.
            string what = target.FileMode ? BarHint(target, item ?? ItemAt(0))
                        : target.Process.Length > 0 ? target.Process + "에 붙여 넣기" : "붙여 넣기";
            bar.Text = what;
            hint.Text = item != null ? ChoiceMenu.HintFor(item, target)
                      : store.Count == 0 ? "아직 기억한 것이 없습니다. 무엇이든 복사해 보세요." : "칸을 누르거나 번호를 누르세요. 오른쪽 단추는 붙이는 방법을 고릅니다.";
        }

        // 칸의 첫 번째로 쓸 수 있는 방법으로 고른다.
        private void Pick(int i)
        {
            var item = ItemAt(i);
            if (item == null) return;
            var o = ChoiceMenu.OptionsFor(item, target).FirstOrDefault(x => x.Enabled);
            // When no mode applies, the cell stays highlighted and the hint explains why, instead
            // of nothing happening.
            if (o == null) { hover = i; ShowHint(i); return; }
            Choose(item, o.Mode);
        }

        private void Choose(ClipItem item, PasteMode mode)
        {
            // Hides the form before raising Chosen; the target passed on is the one captured by
            // the last ShowFor.
            HideAll();
            Chosen?.Invoke(item, mode, target);
        }

        public void OpenMenu(int index)
        {
            var item = ItemAt(index);
            if (item == null) return;
            hover = index;
            ShowHint(index);
            Invalidate();
            menu.Items.Clear();
            foreach (var o in ChoiceMenu.OptionsFor(item, target))
            {
                var mode = o.Mode;
                // The Key letter becomes the item's access key and is also shown in the shortcut
                // column; disabled options stay visible.
                menu.Items.Add(new ToolStripMenuItem(o.Name + "(&" + o.Key + ")", null, (s, e) => Choose(item, mode))
                    { Enabled = o.Enabled, ShortcutKeyDisplayString = o.Key.ToString() });
            }
            var r = CellRect(index);
            menu.Show(this, new Point(r.Left + 16, r.Top + 24));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Digits 1–9 on either keyboard row map to indices 0–8, so 5 picks index 4; digits
            // past the grid or the store end as null in ItemAt and do nothing.
            if (e.KeyCode == Keys.Escape) HideAll();
            else if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9) Pick(e.KeyCode - Keys.D1);
            else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9) Pick(e.KeyCode - Keys.NumPad1);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = HitTest(e.Location);
            if (i == hover) return;
            hover = i;
            ShowHint(i);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int i = HitTest(e.Location);
            // A click on a gap or a bar gives -1, which Pick and OpenMenu both ignore.
            if (e.Button == MouseButtons.Left) Pick(i);
            else if (e.Button == MouseButtons.Right) OpenMenu(i);
        }

        /// <summary>
        /// The checks run in order, so files win over everything else and an image counts as a
        /// picture only when the clip has no text.
        /// </summary>
        private static string KindOf(ClipItem x) =>
            x.HasFiles ? "파일 " + x.Files.Count + "개" : x.HasImage && !x.HasText ? "사진" : x.Table ? "표" : x.Rich ? "서식 글" : "글";

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            using (var border = new Pen(AppInfo.Navy)) g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            for (int i = 0; i < cols * rows; i++)
            {
                var r = CellRect(i);
                var item = ItemAt(i);
                using (var back = new SolidBrush(i == hover && item != null ? AppInfo.AccentLight : Color.White)) g.FillRectangle(back, r);
                using (var pen = new Pen(i == hover && item != null ? AppInfo.Accent : Color.FromArgb(220, 220, 220))) g.DrawRectangle(pen, r);
                TextRenderer.DrawText(g, (i + 1).ToString(), Ui.Bold, new Point(r.Left + 4, r.Top + 3), item != null ? AppInfo.Accent : AppInfo.Dim);
                if (item == null) continue;
                var body = new Rectangle(r.Left + 22, r.Top + 4, r.Width - 28, r.Height - 26);
                if (item.Thumb != null)
                {
                    // Scales the thumbnail down to fit the body but never up. Example: a 400×100
                    // thumbnail in the 162×94 body gives k = min(1, 0.405, 0.94) = 0.405 and is
                    // drawn at 162×40.
                    double k = Math.Min(1.0, Math.Min((double)body.Width / item.Thumb.Width, (double)body.Height / item.Thumb.Height));
                    g.DrawImage(item.Thumb, body.Left, body.Top, (int)(item.Thumb.Width * k), (int)(item.Thumb.Height * k));
                }
                else
                {
                    // Files show one name per line, with trailing backslashes trimmed so a folder
                    // path still yields its name; text is cut to 300 characters before layout.
                    string text = item.HasFiles ? string.Join("\n", item.Files.Select(f => System.IO.Path.GetFileName(f.TrimEnd('\\'))))
                                : item.Text ?? "";
                    if (text.Length > 300) text = text.Substring(0, 300);
                    // NoPrefix keeps an '&' in clip text from being drawn as an underline marker.
                    TextRenderer.DrawText(g, text, Ui.Font, body, Color.FromArgb(51, 51, 51),
                        TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
                string foot = KindOf(item) + (item.Source.Length > 0 ? " · " + item.Source : "") + " · " + item.Time.ToString("HH:mm");
                TextRenderer.DrawText(g, foot, Ui.Small, new Rectangle(r.Left + 4, r.Bottom - 20, r.Width - 8, 18), AppInfo.Dim,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }
}
