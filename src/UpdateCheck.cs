using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MultiClipboard
{
    // 새 버전 확인. 버전 문서는 앱 이름별로 적혀 있다: {"multiclip": "1.2.0.0"}
    internal static class UpdateCheck
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // 지금보다 새 버전이면 그 번호, 아니거나 알 수 없으면 null.
        public static async Task<string> NewerVersionAsync()
        {
            foreach (var url in new[] { AppInfo.UpdateUrl, AppInfo.VersionUrlFallback })
            {
                try
                {
                    string doc = await http.GetStringAsync(url);
                    var m = Regex.Match(doc, "\"" + AppInfo.Id + "\"\\s*:\\s*\"([0-9.]+)\"");
                    if (!m.Success) continue;
                    return new Version(m.Groups[1].Value) > new Version(AppInfo.Version) ? m.Groups[1].Value : null;
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
