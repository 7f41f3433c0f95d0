/*
 * Records clipboard changes through a hidden window and listens for a global hotkey and for
 * commands from a second launch. A 200 ms Windows Forms timer drives Tick on the UI thread: it
 * hands queued commands to Command, remembers the last foreground window that is not ours, and
 * records each new clipboard content unless it was marked with MarkOwn or recording is paused. A
 * background thread serves a named pipe that reads one newline-ended command per connection and
 * queues it for Tick. Dispose sets the disposed flag before closing the pipe so the listener loop
 * can stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MultiClipboard
{
    // 숨은 창 하나로 클립보드 바뀜을 기록하고, 단축키와 두 번째 실행의 명령을 받는다.
    internal class Watcher : NativeWindow, IDisposable
    {
        private const int HotkeyId = 1;
        /// <summary>
        /// The user name is part of the pipe name, so instances run under different user names use
        /// separate pipes.
        /// </summary>
        private static string PipeName { get { return "TalleTo_MultiClipboard_" + Environment.UserName; } }

        private readonly ClipStore store;
        /// <summary>
        /// This timer ticks on the UI thread, so Command handlers and store.Add run there, not on
        /// the listener thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly HashSet<uint> own = new HashSet<uint>();
        /// <summary>
        /// The listener thread fills this queue and Tick drains it, so it must be safe for two
        /// threads.
        /// </summary>
        private readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        private readonly Thread listener;
        private volatile bool disposed;
        private NamedPipeServerStream pipe;
        private uint lastSeq;
        private Hotkey key;

        public bool Paused;
        public int Recorded { get; private set; }
        public IntPtr LastTarget;
        public Func<Settings> GetSettings;
        public Func<IntPtr, bool> IsOwnWindow;
        public event Action<IntPtr> HotkeyPressed;
        public event Action<string> Command;

        public Watcher(ClipStore store)
        {
            this.store = store;
            CreateHandle(new CreateParams { Caption = "MultiClipboard_Watcher" });
            // Starting from the current number means content already on the clipboard at startup
            // is not recorded.
            lastSeq = Native.GetClipboardSequenceNumber();
            timer.Tick += (s, e) => Tick();
            timer.Start();
            listener = new Thread(Listen) { IsBackground = true };
            listener.Start();
        }

        // 우리가 쓴 바뀜 — 기록하지 않는다.
        public void MarkOwn(uint seq) { own.Add(seq); }

        private void Tick()
        {
            while (commands.TryDequeue(out string cmd)) Command?.Invoke(cmd);

            IntPtr fg = Native.GetForegroundWindow();
            if (fg != IntPtr.Zero && !(IsOwnWindow?.Invoke(fg) ?? false)) LastTarget = fg;

            uint seq = Native.GetClipboardSequenceNumber();
            // Only the current and last numbers are compared, so if the sequence goes from 10 to
            // 13 between ticks, only the final content is read once.
            if (seq == lastSeq) return;
            lastSeq = seq;
            // own.Remove runs before the Paused check, so our own change is cleared from the set
            // even while paused.
            if (own.Remove(seq) || Paused) return;
            var item = Clip.Read(Handle, out bool excluded);
            if (item == null || excluded) return;
            store.Add(item);
            Recorded++;
        }

        public bool SetHotkey(Hotkey k)
        {
            if (!key.None) Native.UnregisterHotKey(Handle, HotkeyId);
            key = k;
            return k.None || Native.RegisterHotKey(Handle, HotkeyId, k.Mods, k.Vk);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_HOTKEY && (int)m.WParam == HotkeyId) { OnHotkey(); return; }
            base.WndProc(ref m);
        }

        private void OnHotkey()
        {
            IntPtr fg = Native.GetForegroundWindow();
            var s = GetSettings?.Invoke();
            string proc = Native.ProcessNameOf(fg);
            // 다른 프로그램 우선: 목록의 프로그램 창이면 같은 키를 그 프로그램에 넘긴다.
            if (s != null && !s.OursFirst && s.OtherApps.Any(a => a.Equals(proc, StringComparison.OrdinalIgnoreCase)))
            {
                // The hotkey is unregistered around the sent combo so the keystroke reaches the
                // foreground program instead of coming back as WM_HOTKEY.
                Native.UnregisterHotKey(Handle, HotkeyId);
                Native.SendCombo(key.Mods, key.Vk);
                Native.RegisterHotKey(Handle, HotkeyId, key.Mods, key.Vk);
                return;
            }
            HotkeyPressed?.Invoke(fg);
        }

        // 실행 중인 첫 인스턴스에 명령을 넘긴다. 받았으면 true.
        public static bool SendToRunning(string cmd)
        {
            try
            {
                using (var c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    // Waits at most 300 ms; if nothing is listening, the exception makes this
                    // return false.
                    c.Connect(300);
                    byte[] b = Encoding.UTF8.GetBytes(cmd + "\n");
                    c.Write(b, 0, b.Length);
                    c.Flush();
                    // Listen writes '1' only after it has queued the command.
                    return c.ReadByte() == '1';
                }
            }
            catch (Exception) { return false; }
        }

        private void Listen()
        {
            while (!disposed)
            {
                try
                {
                    // Only one server instance is allowed, and a new one is made after each
                    // client, so clients are served one at a time.
                    using (pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        var line = new List<byte>();
                        // The whole line is collected before UTF-8 decoding, so multibyte
                        // characters are not split.
                        for (int b = pipe.ReadByte(); b >= 0 && b != '\n'; b = pipe.ReadByte()) line.Add((byte)b);
                        commands.Enqueue(Encoding.UTF8.GetString(line.ToArray()));
                        pipe.WriteByte((byte)'1');
                        pipe.Flush();
                    }
                }
                catch (Exception e)
                {
                    // An exception that comes after Dispose ends the loop without logging.
                    if (disposed) return;
                    Log.Error("명령 받기: " + e.Message);
                    // The pause keeps a repeated failure from spinning the loop.
                    Thread.Sleep(1000);
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Passing an empty hotkey unregisters the current one.
            SetHotkey(default(Hotkey));
            timer.Stop();
            timer.Dispose();
            try { pipe?.Dispose(); } catch { }
            // Mono's X11 layer throws here for a window that is not a control.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
    }
}
