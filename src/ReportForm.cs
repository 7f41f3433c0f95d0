/*
 * Collects a description of a problem and posts it as form fields to the report address, together
 * with the app identity, the OS version, a settings summary, the error passed in and the recent
 * log lines. The text box starts filled with that error text, so an error can be reported without
 * typing. The window closes only after a successful post.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace MultiClipboard
{
    // 오류 신고 — 적은 글에 버전·설정·최근 기록을 붙여 보낸다.
    internal class ReportForm : Form
    {
        /// <summary>
        /// One client is shared by every report form, with a 20-second limit on each request.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly Settings s;
        private readonly List<string> log;
        private readonly string error;
        private readonly TextBox box;
        private readonly Button send;

        public ReportForm(Settings s, List<string> log, string error)
        {
            this.s = s;
            this.log = log;
            this.error = error;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "오류 신고 - " + AppInfo.Name;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Back;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 300);

            Controls.Add(new Label { Text = "무엇을 하다가 어떻게 되었는지 적어 주세요.\n버전과 설정, 최근 오류 기록이 함께 갑니다.", AutoSize = true, Location = new Point(14, 12) });
            box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(14, 52), Size = new Size(412, 190), Text = error ?? "" };
            Controls.Add(box);
            var qna = new LinkLabel { Text = "묻고 답하기", AutoSize = true, Location = new Point(14, 262) };
            qna.LinkClicked += (_, _) => Ui.OpenUrl(AppInfo.QnaUrl);
            Controls.Add(qna);
            send = Ui.AccentButton("보내기", 92, 32);
            send.Location = new Point(334, 254);
            send.Click += (_, _) => Send();
            Controls.Add(send);
            ResumeLayout(false);
            PerformLayout();
        }

        private async void Send()
        {
            // Text that is only whitespace counts as empty, and nothing is sent.
            if (box.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "무엇이 잘못되었는지 적어 주세요.", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The button stays disabled while the post is in flight, so repeated clicks cannot
            // send the report twice; it is enabled again only after a failure.
            send.Enabled = false;
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "app", AppInfo.Id }, { "version", AppInfo.Version }, { "kind", AppInfo.KindText },
                { "os", Environment.OSVersion.ToString() }, { "settings", s.Summary() },
                { "text", box.Text }, { "error", error ?? "" }, { "log", string.Join("\n", log) },
            });
            try
            {
                // A non-success status throws here, so it takes the same path as a network error
                // or timeout: the error is logged and shown, and the form stays open for another
                // try.
                using (var r = await http.PostAsync(AppInfo.ReportUrl, form))
                    r.EnsureSuccessStatusCode();
                MessageBox.Show(this, "보냈습니다. 고맙습니다.", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception e)
            {
                Log.Error("오류 신고: " + e.Message);
                MessageBox.Show(this, "보내지 못했습니다.\n" + e.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                send.Enabled = true;
            }
        }
    }
}
