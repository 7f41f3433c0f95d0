/*
 * Records error messages: each gets a local timestamp, goes into an in-memory queue holding the
 * latest 50 lines, and is appended to log.txt in the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MultiClipboard
{
    // 오류 기록 — DataDir 의 log.txt 에 덧붙이고 최근 줄은 메모리에도 둔다(오류 신고에 붙인다).
    internal static class Log
    {
        static readonly Queue<string> recent = new Queue<string>();

        public static IEnumerable<string> Recent { get { lock (recent) return recent.ToArray(); } }

        public static void Error(string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text;
            lock (recent)
            {
                // Oldest lines are dropped first, and a failed file write does not reach the
                // caller.
                recent.Enqueue(line);
                while (recent.Count > 50) recent.Dequeue();
                try { File.AppendAllText(Path.Combine(AppInfo.DataDir, "log.txt"), line + Environment.NewLine); }
                catch { }
            }
        }
    }
}
