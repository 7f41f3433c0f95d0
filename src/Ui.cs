/*
 * Gives the program's windows a shared look: three fonts, dpi scaling, accent and outline buttons,
 * a clickable logo, and a round-cornered button whose Look switches between the system style and a
 * highlighted flat style. OpenUrl hands addresses to the shell and logs a failure instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MultiClipboard
{
    // 창들이 함께 쓰는 글꼴·단추·로고.
    internal static class Ui
    {
        public static readonly Font Font = new Font("맑은 고딕", 9f);
        public static readonly Font Bold = new Font("맑은 고딕", 9f, FontStyle.Bold);
        public static readonly Font Small = new Font("맑은 고딕", 8f);

        // 96 dpi 로 그린 창을 화면 dpi 에 맞춘다.
        public static void AutoScale(Form f)
        {
            // Declares the layout as designed at 96 dpi, so WinForms scales sizes and positions by
            // the ratio to the screen's dpi, for example 1.5 at 144 dpi.
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        public static void OpenUrl(string url)
        {
            // UseShellExecute lets the system open the address with its default handler; without
            // it, Process.Start would try to run the address as a program.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Error("주소를 열지 못함 " + url + ": " + e.Message); }
        }

        public static PictureBox LogoBox(ToolTip tip, int height)
        {
            var img = AppInfo.Logo;
            // Keeps the image's aspect ratio at the given height, so a 200×50 logo at height 30 is
            // 120 wide; the Max(1) guards prevent a zero size or a division by zero.
            var pb = new PictureBox
            {
                Image = img, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand,
                Size = new Size(Math.Max(1, img.Width * height / Math.Max(1, img.Height)), height),
            };
            tip.SetToolTip(pb, AppInfo.Name + " " + AppInfo.VersionText + " " + AppInfo.KindText);
            pb.Click += (s, e) => OpenUrl(AppInfo.HomeUrl);
            return pb;
        }

        public static Button AccentButton(string text, int w, int h)
        {
            var b = new Button { Text = text, Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = AppInfo.Accent, ForeColor = Color.White, Font = Bold };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        public static Button OutlineButton(string text, int w, int h)
        {
            var b = new Button { Text = text, Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = AppInfo.Accent };
            b.FlatAppearance.BorderColor = AppInfo.Accent;
            return b;
        }
    }

    internal enum ButtonLook { Native, NativeChecked }

    // 모서리가 둥근 단추. NativeChecked 는 켜져 있음(등록됨)을 보인다.
    internal class RoundButton : Button
    {
        private ButtonLook look;

        public ButtonLook Look
        {
            get { return look; }
            set
            {
                look = value;
                // The checked look uses a flat accent-coloured style, and turning off
                // UseVisualStyleBackColor is what lets its BackColor show.
                bool on = value == ButtonLook.NativeChecked;
                FlatStyle = on ? FlatStyle.Flat : FlatStyle.Standard;
                BackColor = on ? AppInfo.AccentLight : SystemColors.Control;
                ForeColor = on ? AppInfo.AccentDark : SystemColors.ControlText;
                FlatAppearance.BorderColor = AppInfo.Accent;
                UseVisualStyleBackColor = !on;
                Invalidate();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Rebuilds the clip region on every resize from four 16-pixel corner arcs; the -1
            // keeps the right and bottom edges inside the control.
            const int r = 8;
            using (var path = new GraphicsPath())
            {
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(Width - r * 2 - 1, 0, r * 2, r * 2, 270, 90);
                path.AddArc(Width - r * 2 - 1, Height - r * 2 - 1, r * 2, r * 2, 0, 90);
                path.AddArc(0, Height - r * 2 - 1, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }
    }
}
