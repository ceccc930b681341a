/*
 * Reads the update feed: the feed address is the stored setting UPDATE/URL (default: port 8080 on
 * the order server's address). CheckUpdateAsync reads update.json there and returns it only when
 * its version is newer than the running app's. DownloadAsync fetches the package into the cache
 * folder, reporting progress as a fraction, and checks its SHA-256.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MauiOrder.Services
{
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string PackageId { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    public class UpdateService
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        private static Uri FeedUri(string name)
        {
            string ip = Lorroren.GetCalriren("TCP-SERVER", "IP", "192.168.0.111");
            string feed = Lorroren.GetCalriren("UPDATE", "URL", $"http://{ip}:8080/");
            return new Uri(new Uri(feed.TrimEnd('/') + "/"), name);
        }

        public async Task<UpdateInfo?> CheckUpdateAsync()
        {
            string json = await _http.GetStringAsync(FeedUri("update.json"));
            var info = JsonSerializer.Deserialize<UpdateInfo>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (info == null || !System.Version.TryParse(info.Version, out var latest))
                return null;
            return Full(latest) > Full(AppInfo.Version) ? info : null;
        }

        // 1.2 과 1.2.0.0 을 같은 버전으로 비교
        private static Version Full(Version v) =>
            new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        public async Task<string> DownloadAsync(string packageId, string sha256, IProgress<double> progress)
        {
            string path = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(packageId));
            using (var resp = await _http.GetAsync(FeedUri(packageId), HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? 0;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(path);
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    if (total > 0) progress.Report((double)done / total);
                }
            }

            string hash;
            await using (var fs = File.OpenRead(path))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(fs));
            if (!hash.Equals(sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("패키지 SHA-256 불일치");
            }
            progress.Report(1.0);
            return path;
        }
    }
}
