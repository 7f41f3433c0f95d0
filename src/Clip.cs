/*
 * Captures the clipboard into a ClipItem by enumerating its formats and copying each global-memory
 * handle's bytes. It then derives preview text, a file list, an image thumbnail and a key from
 * those bytes, and it can write a format list back. Read opens the clipboard with retries and
 * skips marked-private content, GDI-handle formats and formats that can be derived from others.
 * Its finally block closes the clipboard before Describe runs. Describe fills the preview fields,
 * shrinks oversized items and computes Key last. Write empties the clipboard and stores each
 * format from Original, TextOnly or a stored item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MultiClipboard
{
    static class Clip
    {
        // 1件あたりの保存上限(超えた場合は縮小して保存する)
        public static long ItemCap = 20 * 1024 * 1024;

        /// <summary>
        /// Standard format ids. NameOf and Write treat ids at or above 0xC000 as registered names,
        /// and the ids below that as these predefined values.
        /// </summary>
        public const uint CF_TEXT = 1, CF_BITMAP = 2, CF_METAFILEPICT = 3, CF_OEMTEXT = 7, CF_DIB = 8;
        public const uint CF_PALETTE = 9, CF_UNICODETEXT = 13, CF_ENHMETAFILE = 14, CF_HDROP = 15;
        public const uint CF_LOCALE = 16, CF_DIBV5 = 17;

        // 機密/内部用フォーマットと、フォーマット名から判定する排除名
        static readonly string[] ExcludeNames =
        {
            "ExcludeClipboardContentFromMonitorProcessing",
            "Clipboard Viewer Ignore",
        };
        /// <summary>
        /// Matched case-insensitively against format names. Read drops formats with these names
        /// unless raw is set.
        /// </summary>
        static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Ole Private Data", "DataObject", "Object Descriptor", "Link Source Descriptor",
            "Embed Source", "Link Source", "ObjectLink", "OwnerLink", "Native", "Link",
            "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard",
            "ExcludeClipboardContentFromMonitorProcessing", "Clipboard Viewer Ignore",
        };

        // ---------------- フォーマット名 ----------------

        static string NameOf(uint f)
        {
            // For example, id 13 becomes "#13", the same name TextOnly writes for CF_UNICODETEXT.
            if (f < 0xC000) return "#" + f;          // 標準フォーマット
            var sb = new StringBuilder(256);
            // A zero return means no name was found, so the id falls back to the '#' form.
            return Native.GetClipboardFormatName(f, sb, sb.Capacity) > 0 ? sb.ToString() : "#" + f;
        }

        /// <summary>
        /// Another process may hold the clipboard briefly, so opening is tried 20 times with 25 ms
        /// sleeps between tries. Callers must close the clipboard when this returns true.
        /// </summary>
        static bool Open(IntPtr hwnd)
        {
            for (int i = 0; i < 20; i++)
            {
                if (Native.OpenClipboard(hwnd)) return true;
                Thread.Sleep(25);
            }
            return false;
        }

        /// <summary>
        /// Returns null when the reported size is zero, above cap, or the lock fails. The unlock
        /// sits in finally, so it runs even if the copy throws.
        /// </summary>
        static byte[] ReadHandle(IntPtr h, long cap)
        {
            long size = (long)(ulong)Native.GlobalSize(h);
            if (size <= 0 || size > cap) return null;
            IntPtr p = Native.GlobalLock(h);
            if (p == IntPtr.Zero) return null;
            try { byte[] d = new byte[size]; System.Runtime.InteropServices.Marshal.Copy(p, d, 0, (int)size); return d; }
            finally { Native.GlobalUnlock(h); }
        }

        // ---------------- 読み取り ----------------

        /// <param name="excluded">排除マーカー(ExcludeClipboardContentFromMonitorProcessing)が付いていたか</param>
        /// <param name="raw">raw読み取り(編集画面の再読込)。排除・非保存フォーマットに関わらず全フォーマットを読む(容量は256MB/個)</param>
        public static ClipItem Read(IntPtr hwnd, out bool excluded, bool raw = false)
        {
            // excluded must be set on every path, including the early return when opening fails.
            excluded = false;
            if (!Open(hwnd)) return null;
            var item = new ClipItem();
            try
            {
                var ids = new List<uint>();
                // Enumeration stops at 0, so ids never contains 0.
                for (uint f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f)) ids.Add(f);
                // An empty clipboard returns null here, and the finally block still closes it.
                if (ids.Count == 0) return null;
                // Standard ids get '#' names, so only registered formats can match the name lists.
                var names = ids.ToDictionary(f => f, NameOf);

                // 機密マーカー: 排除指定/履歴不可ならここで諦める
                if (names.Values.Any(n => ExcludeNames.Contains(n))) { excluded = true; if (!raw) return null; }
                // FirstOrDefault yields 0 when the marker is absent, and the check below relies on
                // 0 never being in ids.
                uint ch = ids.FirstOrDefault(f => names[f] == "CanIncludeInClipboardHistory");
                if (ch != 0)
                {
                    IntPtr h = Native.GetClipboardData(ch);
                    // At most 64 bytes are read. A 32-bit zero in the first four bytes marks the
                    // content excluded, and in raw mode reading still continues.
                    byte[] b = h == IntPtr.Zero ? null : ReadHandle(h, 64);
                    if (b != null && b.Length >= 4 && BitConverter.ToInt32(b, 0) == 0)
                    { excluded = true; if (!raw) return null; }
                }

                // These flags keep one representation per family. CF_TEXT and CF_OEMTEXT are
                // dropped when Unicode text exists, and CF_DIBV5 is dropped when CF_DIB exists.
                bool hasText = ids.Contains(CF_UNICODETEXT), hasDib = ids.Contains(CF_DIB);
                // 全形式保存: 512MB上限(raw=編集再読込は256MB)
                long cap = raw ? 256L * 1024 * 1024 : 512L * 1024 * 1024;
                foreach (uint f in ids)     // 列挙順を保持
                {
                    // GDIハンドル型のフォーマットは読まない
                    if (f == CF_BITMAP || f == CF_PALETTE || f == CF_METAFILEPICT || f == CF_ENHMETAFILE) continue;
                    if (f >= 128 && f <= 142) continue;                  // 表示専用フォーマット(CF_OWNERDISPLAY/CF_DSP*)
                    if (f >= 0x200 && f <= 0x3FF) continue;              // プライベート/GDIオブジェクト範囲
                    if (hasText && (f == CF_TEXT || f == CF_OEMTEXT)) continue;  // 生成できる
                    if (hasDib && f == CF_DIBV5) continue;                       // 生成できる
                    string nm = names[f];
                    // 編集画面(raw)以外: 保存対象外の独自フォーマットは捨てる
                    if (!raw && SkipNames.Contains(nm)) continue;
                    // A zero handle skips that format instead of failing the whole read.
                    IntPtr hg = Native.GetClipboardData(f);
                    if (hg == IntPtr.Zero) continue;
                    // Blocks that are empty or over cap (512 MB live, 256 MB raw) come back null
                    // and are dropped, so Formats can hold fewer entries than ids.
                    byte[] data = ReadHandle(hg, cap);
                    if (data != null) item.Formats.Add(new ClipFormat { Id = f, Name = nm, Data = data });
                }
                if (!raw)
                {
                    // The source process comes from the clipboard owner window. When there is no
                    // owner, the foreground window is used instead.
                    IntPtr owner = Native.GetClipboardOwner();
                    item.Source = Native.ProcessNameOf(owner != IntPtr.Zero ? owner : Native.GetForegroundWindow());
                }
            }
            finally { Native.CloseClipboard(); }
            // 編集画面の再読込(raw)ではプレビュー/表示名は再生成しない
            if (!raw) Describe(item);
            // An item counts as captured only if at least one format was kept, also after
            // shrinking; otherwise callers get null.
            if (item.Formats.Count == 0) return null;
            return item;
        }

        // ---------------- プレビュー / サムネ / キー ----------------

        public static void Describe(ClipItem item)
        {
            // Unicode text is preferred. CF_TEXT is decoded with Encoding.Default only when no
            // Unicode text exists, and both are cut at the first NUL.
            var ut = item.Get(CF_UNICODETEXT);
            if (ut != null) item.Text = TrimZero(Encoding.Unicode.GetString(ut.Data));
            else
            {
                var a = item.Get(CF_TEXT);
                if (a != null) item.Text = TrimZero(Encoding.Default.GetString(a.Data));
            }
            var hd = item.Get(CF_HDROP);
            if (hd != null) item.Files = ParseDrop(hd.Data);

            // Table is also set when the HTML, decoded as UTF-8, contains "<table" in any letter
            // case.
            item.Rich = item.Get("HTML Format") != null || item.Get("Rich Text Format") != null;
            item.Table = item.Get("XML Spreadsheet") != null || item.Get("Biff12") != null ||
                         item.Get("Biff8") != null ||
                         (item.Get("HTML Format") is ClipFormat html &&
                          Encoding.UTF8.GetString(html.Data).IndexOf("<table", StringComparison.OrdinalIgnoreCase) >= 0);

            Bitmap img = null;
            // Decoding errors are swallowed, so a broken PNG or DIB just leaves ImageSize and
            // Thumb unset.
            try { img = LoadImage(item); } catch { }
            if (img != null)
            {
                item.ImageSize = img.Size;
                item.Thumb = MakeThumb(img, 360, 240);
            }
            // Shrink receives the decoded image so it can re-encode it as PNG. That is why img is
            // disposed only afterwards.
            if (item.Bytes > ItemCap) Shrink(item, img);
            img?.Dispose();
            // The key is computed after any shrinking, so it sees the final format set.
            item.Key = MakeKey(item);
        }

        static string TrimZero(string s)
        {
            // For example, "ab\0\0" gives "ab". Text without a NUL is returned unchanged.
            int i = s.IndexOf('\0');
            return i >= 0 ? s.Substring(0, i) : s;
        }

        /// <summary>
        /// Bytes 0-3 hold the offset of the name list and bytes 16-19 the wide-character flag.
        /// Names are NUL-separated, and the first empty entry (the double NUL) ends the list. Data
        /// under 20 bytes, or with an offset outside the data, gives an empty list.
        /// </summary>
        public static List<string> ParseDrop(byte[] d)
        {
            var list = new List<string>();
            if (d.Length < 20) return list;
            int offset = BitConverter.ToInt32(d, 0);
            bool wide = BitConverter.ToInt32(d, 16) != 0;
            if (offset <= 0 || offset >= d.Length) return list;
            string s = wide ? Encoding.Unicode.GetString(d, offset, d.Length - offset)
                            : Encoding.Default.GetString(d, offset, d.Length - offset);
            foreach (var p in s.Split('\0'))
            {
                if (p.Length == 0) break;   // 二重NUL終端
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Builds what ParseDrop reads: a 20-byte header with offset 20, the wide flag 1 and zeros
        /// in bytes 4-15. For ["a","b"] the UTF-16 tail "a\0b\0\0" is 10 bytes, so the array is 30
        /// bytes long.
        /// </summary>
        public static byte[] MakeDrop(IList<string> files)
        {
            byte[] names = Encoding.Unicode.GetBytes(string.Join("\0", files) + "\0\0");
            byte[] d = new byte[20 + names.Length];
            BitConverter.GetBytes(20).CopyTo(d, 0);          // pFiles = 20
            BitConverter.GetBytes(1).CopyTo(d, 16);          // fWide
            names.CopyTo(d, 20);
            return d;
        }

        /// <summary>
        /// PNG is preferred over CF_DIB, and null is returned when neither exists. The decoded
        /// image is copied into a new Bitmap, so the result does not depend on the disposed stream.
        /// </summary>
        public static Bitmap LoadImage(ClipItem item)
        {
            var png = item.Get("PNG");
            if (png != null)
            {
                using (var ms = new MemoryStream(png.Data))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            var dib = item.Get(CF_DIB);
            if (dib != null) return DibToBitmap(dib.Data);
            return null;
        }

        /// <summary>
        /// Prepends a 14-byte BMP file header so GDI+ can parse the packed DIB. For an 8-bit,
        /// 40-byte header with biClrUsed 0, offBits = 14+40+0+256*4 = 1078.
        /// </summary>
        public static Bitmap DibToBitmap(byte[] dib)
        {
            if (dib.Length < 40) return null;
            int bs = BitConverter.ToInt32(dib, 0);
            short bits = BitConverter.ToInt16(dib, 14);
            int comp = BitConverter.ToInt32(dib, 16);
            int clrUsed = BitConverter.ToInt32(dib, 32);
            // With biClrUsed 0, depths up to 8 bits imply 2^bits palette entries. Higher depths
            // have none.
            int colors = clrUsed != 0 ? clrUsed : (bits <= 8 ? 1 << bits : 0);
            // Extra mask bytes are counted only for a 40-byte header with compression 3. For 32
            // bits this gives offBits 14+40+12 = 66.
            int masks = comp == 3 && bs == 40 ? 12 : 0;      // BI_BITFIELDS
            int offBits = 14 + bs + masks + colors * 4;

            byte[] bmp = new byte[14 + dib.Length];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(offBits).CopyTo(bmp, 10);
            dib.CopyTo(bmp, 14);
            using (var ms = new MemoryStream(bmp))
            using (var img = Image.FromStream(ms))
                return new Bitmap(img);
        }

        /// <summary>DIB(BITMAPINFOHEADER)のバイト列に変換する(透過部分は白背景で塗りつぶす)</summary>
        public static byte[] BitmapToDib(Bitmap b)
        {
            using (var ms = new MemoryStream())
            {
                // Drawing onto a white 24-bit canvas flattens any transparency, because that
                // format has no alpha.
                using (var white = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(white))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(b, 0, 0, b.Width, b.Height);
                    }
                    white.Save(ms, ImageFormat.Bmp);
                }
                byte[] file = ms.ToArray();
                // BMP saving writes a 14-byte file header before the DIB. Removing it gives the
                // form that DibToBitmap accepts.
                byte[] dib = new byte[file.Length - 14];
                Array.Copy(file, 14, dib, 0, dib.Length);
                return dib;
            }
        }

        public static Bitmap MakeThumb(Image img, int maxW, int maxH)
        {
            // The scale is capped at 1, so images are only reduced. For example, 1200x600 into
            // 360x240 uses min(0.3, 0.4) = 0.3, giving 360x180. Each side is at least 1 pixel.
            double scale = Math.Min(1.0, Math.Min((double)maxW / img.Width, (double)maxH / img.Height));
            int w = Math.Max(1, (int)(img.Width * scale)), h = Math.Max(1, (int)(img.Height * scale));
            var t = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(t))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, w, h);
            }
            return t;
        }

        /// <summary>
        /// Walks formats smallest first. Unicode text, file drop, locale and Preferred DropEffect
        /// are always kept; any other format is kept only while the running total stays within
        /// ItemCap/2 (10,485,760 bytes). Image formats are dropped and replaced by one PNG of img,
        /// added only if the total then fits ItemCap. Partial is set on every shrunk item.
        /// </summary>
        static void Shrink(ClipItem item, Bitmap img)
        {
            var keep = new List<ClipFormat>();
            long total = 0;
            foreach (var f in item.Formats.OrderBy(f => f.Data.Length))
            {
                bool essential = f.Id == CF_UNICODETEXT || f.Id == CF_HDROP || f.Id == CF_LOCALE ||
                                 f.Name == "Preferred DropEffect";
                if (f.Id == CF_DIB || f.Id == CF_DIBV5 || f.Name == "PNG") continue;   // 画像は差し替える
                if (!essential && total + f.Data.Length > ItemCap / 2) continue;
                keep.Add(f); total += f.Data.Length;
            }
            if (img != null)
            {
                using (var ms = new MemoryStream())
                {
                    img.Save(ms, ImageFormat.Png);
                    if (total + ms.Length <= ItemCap)
                        keep.Add(new ClipFormat { Id = Native.RegisterClipboardFormat("PNG"), Name = "PNG", Data = ms.ToArray() });
                }
            }
            item.Formats = keep;
            item.Partial = true;
        }

        /// <summary>
        /// Files hash their joined paths and text hashes its string. Anything else hashes the PNG,
        /// the CF_DIB or the largest format, and an item without formats hashes an empty array. The
        /// F| and T| prefixes keep a file list apart from equal text.
        /// </summary>
        static string MakeKey(ClipItem item)
        {
            byte[] b;
            if (item.HasFiles) b = Encoding.UTF8.GetBytes("F|" + string.Join("|", item.Files));
            else if (item.HasText) b = Encoding.UTF8.GetBytes("T|" + item.Text);
            else b = (item.Get("PNG") ?? item.Get(CF_DIB) ?? item.Formats.OrderByDescending(x => x.Data.Length).FirstOrDefault())?.Data ?? new byte[0];
            using (var md5 = MD5.Create()) return Convert.ToBase64String(md5.ComputeHash(b));
        }

        // ---------------- 書き込み ----------------

        public static uint Write(IntPtr hwnd, IEnumerable<ClipFormat> formats)
        {
            if (!Open(hwnd)) return 0;
            try
            {
                Native.EmptyClipboard();
                foreach (var f in formats)
                {
                    uint id = f.Id >= 0xC000 ? Native.RegisterClipboardFormat(f.Name) : f.Id;
                    if (id == 0) continue;
                    // At least one byte is allocated, so empty data still gets a handle.
                    IntPtr h = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (UIntPtr)(ulong)Math.Max(1, f.Data.Length));
                    if (h == IntPtr.Zero) continue;
                    IntPtr p = Native.GlobalLock(h);
                    System.Runtime.InteropServices.Marshal.Copy(f.Data, 0, p, f.Data.Length);
                    Native.GlobalUnlock(h);
                    if (Native.SetClipboardData(id, h) == IntPtr.Zero) Native.GlobalFree(h);
                }
            }
            finally { Native.CloseClipboard(); }
            return Native.GetClipboardSequenceNumber();
        }

        /// <summary>
        /// Lazily passes formats through unchanged, except that a Preferred DropEffect of at least
        /// 4 bytes becomes the 4-byte value 1.
        /// </summary>
        public static IEnumerable<ClipFormat> Original(ClipItem item)
        {
            foreach (var f in item.Formats)
            {
                // 元のアプリで張り付けると「移動」扱いでデータが消えるので、コピー指定に直す
                if (f.Name == "Preferred DropEffect" && f.Data.Length >= 4)
                    yield return new ClipFormat { Id = f.Id, Name = f.Name, Data = BitConverter.GetBytes(1) };  // DROPEFFECT_COPY
                else
                    yield return f;
            }
        }

        /// <summary>
        /// Yields one NUL-terminated UTF-16 format. Write uses id 13 directly because it is below
        /// 0xC000.
        /// </summary>
        public static IEnumerable<ClipFormat> TextOnly(string text)
        {
            yield return new ClipFormat
            {
                Id = CF_UNICODETEXT, Name = "#13",
                Data = Encoding.Unicode.GetBytes(text + "\0"),
            };
        }
    }
}
