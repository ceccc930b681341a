/*
 * Persists string settings in MAUI Preferences, writes a daily text log, and builds folders under
 * the app data directory for product and map pictures.
 */
using Microsoft.Maui.Storage;

namespace MauiOrder
{
    public static class Lorroren
    {
        private const string PREFIX = "calriren_";

        public static string GetCalriren(string section, string key, string defaultValue)
        {
            // Keys combine prefix, section and key, e.g. section "UI" and key "SOFT_KEYBOARD" give
            // "calriren_UI_SOFT_KEYBOARD".
            string prefKey = PREFIX + section + "_" + key;
            string val = Preferences.Default.Get(prefKey, defaultValue);
            // A stored blank or whitespace value also yields the default.
            return string.IsNullOrWhiteSpace(val) ? defaultValue : val;
        }

        public static void SetCalriren(string section, string key, string value)
        {
            string prefKey = PREFIX + section + "_" + key;
            Preferences.Default.Set(prefKey, value);
        }

        // 로그 파일 기록
        private static string _old_st = "";

        public static void Log(string st)
        {
            try
            {
                // A message equal to the one just logged is skipped, so repeats in a row are
                // written once.
                if (st == _old_st) return;
                _old_st = st;

                string dir  = Path.Combine(FileSystem.AppDataDirectory, "log");
                Directory.CreateDirectory(dir);
                // Each local calendar day gets its own file, named by its yyyyMMdd date.
                string path = Path.Combine(dir, $"anorder_{DateTime.Now:yyyyMMdd}.log");
                string line = $"[{DateTime.Now:HH:mm:ss}] {st}{Environment.NewLine}";
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
            catch { /* 로그 실패는 무시 */ }
        }

        // AppDataDirectory 하위 폴더 경로를 반환하고 디렉터리를 생성
        public static string GetDir(string path)
        {
            string full = Path.Combine(FileSystem.AppDataDirectory, path);
            Directory.CreateDirectory(full);
            return full;
        }

        /// <summary>
        /// The subfolder is lowercased, so "Sang" and "sang" share one folder.
        /// </summary>
        public static string GetImageDir(string subFolder) =>
            GetDir(Path.Combine("image", subFolder.ToLower()));

        /// <summary>
        /// fname is given without an extension; ".jpg" is always appended.
        /// </summary>
        public static string GetSangImagePath(string fname) =>
            Path.Combine(GetImageDir("sang"), fname + ".jpg");

        public static string GetMapImagePath(string fname) =>
            Path.Combine(GetImageDir("map"), fname + ".jpg");
    }
}
