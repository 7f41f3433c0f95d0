/*
 * Gathers the program's fixed identity, web addresses, colors and embedded resources, plus the
 * folder where per-user data goes. Three environment variables can override the update address,
 * the report address and the data folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace MultiClipboard
{
    internal static class AppInfo
    {
        /// <summary>
        /// Name is used as the tray tooltip and as the title of every balloon.
        /// </summary>
        public const string Name = "Welvirel Multi Clipboard";

        public const string Title = "Welvirel 멀티 붙여넣기";
        public const string Id = "multiclip";
        public const string Version = "1.0.0.0";
        public const bool Store = false;

        public static string KindText { get { return "베타판"; } }
        public static string VersionText { get { return "V" + Version; } }
        public const string HomeUrl = "https://maker.example";
        public const string VersionUrl = "https://maker.example/multiclip/version.json";
        public const string VersionUrlFallback = "https://maker.example/pdftojpg/version.json";
        /// <summary>
        /// When IZ_UPDATE_URL is set, it replaces VersionUrl for update checks.
        /// </summary>
        public static string UpdateUrl { get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; } }
        public const string ReportUrlDefault = "https://contact.example/report";
        /// <summary>IZ_REPORT_URL, when set, replaces ReportUrlDefault, as IZ_UPDATE_URL does for VersionUrl.</summary>
        public static string ReportUrl { get { return Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? ReportUrlDefault; } }
        public const string PageUrl = "https://maker.example/apps/multiclip/";
        public const string HowtoUrl = "https://maker.example/apps/multiclip/#howto";
        public const string QnaUrl = "https://maker.example/qna/?cat=multiclip";
        /// <summary>
        /// This is the on-disk location of the running assembly.
        /// </summary>
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        // 색
        public static readonly Color Accent = Color.FromArgb(0xC4, 0x56, 0x12);
        public static readonly Color AccentDark = Color.FromArgb(0x9C, 0x44, 0x0E);
        public static readonly Color AccentLight = Color.FromArgb(0xFE, 0xF2, 0xE9);
        public static readonly Color Navy = Color.FromArgb(0x1F, 0x3A, 0x68);
        public static readonly Color Ok = Color.FromArgb(0x1D, 0x7A, 0x33);
        public static readonly Color Bad = Color.FromArgb(0xB3, 0x26, 0x1E);
        public static readonly Color Dim = Color.FromArgb(0x78, 0x78, 0x78);
        public static readonly Color Back = Color.FromArgb(0xF3, 0xF3, 0xF3);

        /// <summary>
        /// Each read loads a new Icon from the embedded resource, and the caller owns the result.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultiClipboard.app.ico"))
                    return new Icon(s);
            }
        }

        /// <summary>창·트레이에 쓸 아이콘. 요소 수만큼 들어 있으니 그 크기로 시킨다 — 흐려지지 않게.</summary>
        public static Icon IconOfSize(int px)
        {
            // Each call makes a new Icon, so the tray icon and the menu image are separate
            // objects.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultiClipboard.app.ico"))
                return new Icon(s, px, px);
        }

        /// <summary>로고 그림.</summary>
        public static Image Logo
        {
            get
            {
                // Copying into a new Bitmap lets both the stream and the decoded image be
                // disposed, because an Image made by FromStream needs its stream to stay open.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultiClipboard.logo.png"))
                using (Image img = Image.FromStream(s))
                    return new Bitmap(img);
            }
        }

        /// <summary>쓰는 파일·기록이 놓이는 곳 — %localappdata%\IzWorks\multiclip</summary>
        public static string DataDir
        {
            get
            {
                // A non-empty IZ_DATA is used as is. Otherwise the folder sits under the local
                // application data folder and ends with Id. CreateDirectory runs on every read and
                // does nothing when the folder already exists.
                string env = Environment.GetEnvironmentVariable("IZ_DATA");
                string d = string.IsNullOrEmpty(env) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", Id) : env;
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }
}
