/*
 * Checks remote manifests for a newer version. When one is found, it downloads the package, checks
 * its SHA-256 against the manifest, unpacks it to a staging folder, and starts a hidden cmd script
 * that waits for this process to end, copies the files over the install folder and relaunches the
 * app. CheckAndApplyAsync drives the flow. FetchLatestManifestAsync tries candidate URLs in
 * priority order (environment variable, then config files, then built-in defaults from BuildUrls)
 * and takes the first usable manifest. DownloadAndApplyUpdateAsync then installs it and queues the
 * exit on the dispatcher. Each outcome updates LastStatus and the logger's "update" status.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace weibianji.App.Infrastructure;

/// <summary>
/// 自动更新服务：
/// 1. 优先使用 Cloudflare Pages 清单地址
/// 2. Fallback 集成 GitHub Pages + Release + jsDelivr + raw.githubusercontent
/// 3. 使用 SHA256 校验确保下载安全
/// 4. CMD 脚本静默执行，避免文件占用
/// </summary>
public sealed class AutoUpdateService : IDisposable
{
    public const string DefaultCloudflarePagesUrl = "https://updates.example";
    public const string DefaultGitHubRepo = "example-owner/example-app";
    public const string DefaultGitHubBranch = "main";

    /// <summary>
    /// Computed once from the default constants; these URLs are added last to the candidate list
    /// and are also written into the fallback config file.
    /// </summary>
    private static readonly string[] BuiltInManifestUrls = BuildUrls(
        cloudflareBaseUrl: DefaultCloudflarePagesUrl,
        githubRepo: DefaultGitHubRepo,
        branch: DefaultGitHubBranch);

    private readonly string _dataRoot;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _notify;
    private readonly Action _requestExit;
    private readonly HttpClient _http;
    /// <summary>
    /// Blocks overlapping checks: a call made while a check is running returns an in-progress
    /// result without touching the network.
    /// </summary>
    private bool _checking;
    private bool _disposed;

    public string LastStatus { get; private set; } = "当前版本 " + AppVersionInfo.DisplayVersion + "（手动点击更新）";

    public AutoUpdateService(string dataRoot, Dispatcher dispatcher, Action<string> notify, Action requestExit)
    {
        _dataRoot = dataRoot;
        _dispatcher = dispatcher;
        _notify = notify;
        _requestExit = requestExit;
        // The short timeout applies only to manifest probes; package downloads use their own
        // client with a longer timeout.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("weibianji-updater/" + AppVersionInfo.Current);
    }

    /// <summary>构建候选 URL 列表（Cloudflare > GitHub Pages > Release > jsDelivr / raw）</summary>
    public static string[] BuildUrls(string? cloudflareBaseUrl, string? githubRepo, string? branch = DefaultGitHubBranch)
    {
        var urls = new List<string>();
        var actualBranch = string.IsNullOrWhiteSpace(branch) ? DefaultGitHubBranch : branch.Trim();

        // A base URL that already ends in .json is taken as the manifest itself. Otherwise
        // trailing slashes are trimmed and /latest.json is appended, so a base ending in a slash
        // still gives base/latest.json.
        if (!string.IsNullOrWhiteSpace(cloudflareBaseUrl))
        {
            var baseUrl = cloudflareBaseUrl.Trim().TrimEnd('/');
            urls.Add(baseUrl.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? baseUrl
                : baseUrl + "/latest.json");
        }

        // The repo must have the owner/name form; Split with a limit of 2 keeps any further
        // slashes inside the name. Six mirror URLs follow in fixed priority order, and the last
        // two point under dist/update.
        if (!string.IsNullOrWhiteSpace(githubRepo) && githubRepo.Contains('/'))
        {
            var repo = githubRepo.Trim().Trim('/');
            var parts = repo.Split('/', 2);
            var owner = parts[0];
            var name = parts[1];

            urls.Add($"https://{owner}.github.io/{name}/latest.json");
            urls.Add($"https://github.com/{repo}/releases/latest/download/latest.json");
            urls.Add($"https://cdn.jsdelivr.net/gh/{repo}@{actualBranch}/latest.json");
            urls.Add($"https://raw.githubusercontent.com/{repo}/{actualBranch}/latest.json");
            urls.Add($"https://cdn.jsdelivr.net/gh/{repo}@{actualBranch}/dist/update/latest.json");
            urls.Add($"https://raw.githubusercontent.com/{repo}/{actualBranch}/dist/update/latest.json");
        }

        // Removing duplicates ignores case and keeps the first occurrence, so the priority order
        // survives.
        return urls.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public void Start()
    {
        // No update check runs here; checks happen only when CheckAndApplyAsync is called.
        EnsureDefaultConfigFile();
        WindowDiagnosticLogger.Instance.SetStatus("update", LastStatus);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
    }

    public async Task<UpdateCheckResult> CheckAndApplyAsync(bool manual)
    {
        // When busy or disposed, returns a result with an in-progress message and leaves
        // LastStatus unchanged.
        if (_checking || _disposed)
            return new UpdateCheckResult(false, false, AppVersionInfo.Current, null, "正在检查云端更新中...", null);

        _checking = true;
        try
        {
            var (manifest, sourceUrl, failure) = await FetchLatestManifestAsync();
            if (manifest is null || sourceUrl is null)
            {
                var status = $"当前 {AppVersionInfo.DisplayVersion}（云端更新源暂未就绪：{failure}）";
                LastStatus = status;
                WindowDiagnosticLogger.Instance.SetStatus("update", status);
                if (manual)
                    _notify(status);
                return new UpdateCheckResult(false, false, AppVersionInfo.Current, null, status, null);
            }

            // Only a manifest version that compares greater than the current version goes on to
            // download.
            if (AppVersionInfo.Compare(manifest.Version, AppVersionInfo.Current) <= 0)
            {
                var sourceDisplay = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var sourceUri) ? sourceUri.Host : sourceUrl;
                var status = $"已是最新版本 {AppVersionInfo.DisplayVersion}（云端源：{sourceDisplay}）";
                LastStatus = status;
                WindowDiagnosticLogger.Instance.SetStatus("update", status);
                if (manual)
                    _notify(status);
                return new UpdateCheckResult(true, false, AppVersionInfo.Current, manifest.Version, status, sourceUrl);
            }

            var statusUpgrading = $"发现云端新版本 v{manifest.Version}，正在安全拉取并校验升级...";
            LastStatus = statusUpgrading;
            WindowDiagnosticLogger.Instance.Info(statusUpgrading);
            WindowDiagnosticLogger.Instance.SetStatus("update", statusUpgrading);
            // Unlike the other outcomes, this notice is sent even when the check is not manual.
            _notify(statusUpgrading);

            // A relative package URL is resolved against the manifest URL that actually answered,
            // so each mirror serves the package stored beside its own manifest.
            var packageUri = ResolvePackageUri(sourceUrl, manifest.PackageUrl);
            var applyError = await DownloadAndApplyUpdateAsync(manifest, packageUri);
            if (applyError is not null)
            {
                var failureStatus = $"自动升级 v{manifest.Version} 失败：{applyError}";
                LastStatus = failureStatus;
                WindowDiagnosticLogger.Instance.Warn(failureStatus);
                WindowDiagnosticLogger.Instance.SetStatus("update", failureStatus);
                if (manual) _notify(failureStatus);
                return new UpdateCheckResult(true, true, AppVersionInfo.Current, manifest.Version, failureStatus, sourceUrl);
            }

            // At this point the script is already running and the exit is queued; LastStatus still
            // holds the upgrading message.
            return new UpdateCheckResult(true, true, AppVersionInfo.Current, manifest.Version, "校验通过，正在重启完成 v" + manifest.Version + " 升级...", sourceUrl);
        }
        finally
        {
            // Reset in finally so that an exception leaving this method does not block later
            // checks.
            _checking = false;
        }
    }

    private async Task<(UpdateManifest? Manifest, string? SourceUrl, string FailureSummary)> FetchLatestManifestAsync()
    {
        var candidates = LoadCandidateUrls();
        // Only the most recent failure is kept; this default text is returned when there are no
        // candidate URLs at all.
        var lastFailure = "无可用云端更新地址";

        foreach (var url in candidates)
        {
            try
            {
                // Adds a Unix-seconds query parameter, using & if the URL already has a query, so
                // caches return a fresh copy of the manifest.
                var cacheKiller = url.Contains('?') ? $"&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" : $"?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                var probeUrl = url + cacheKiller;
                using var response = await _http.GetAsync(probeUrl);
                if (!response.IsSuccessStatusCode)
                {
                    lastFailure = $"{new Uri(url).Host}: HTTP {(int)response.StatusCode}";
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var version = ReadStr(root, "version");
                // packageUrl falls back to url, then to a fixed zip file name, which is later
                // resolved relative to the manifest location.
                var packageUrl = ReadStr(root, "packageUrl") ?? ReadStr(root, "url") ?? "weibianji-win-x64-latest.zip";
                
                // A manifest with no version is skipped and the next URL is tried; a missing
                // sha256 is accepted here but rejected before any download.
                if (string.IsNullOrWhiteSpace(version))
                {
                    lastFailure = "清单缺少 version 字段";
                    continue;
                }

                var manifest = new UpdateManifest(
                    Version: version,
                    BuildId: ReadStr(root, "buildId") ?? string.Empty,
                    PackageUrl: packageUrl,
                    Sha256: ReadStr(root, "sha256") ?? string.Empty,
                    PublishedAt: ReadStr(root, "publishedAt") ?? string.Empty,
                    Notes: ReadStr(root, "notes") ?? string.Empty);
                return (manifest, url, string.Empty);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
            {
                lastFailure = ex.GetBaseException().Message;
            }
        }

        return (null, null, lastFailure);
    }

    private async Task<string?> DownloadAndApplyUpdateAsync(UpdateManifest manifest, Uri packageUri)
    {
        try
        {
            // Refuses before downloading, because with no expected hash there is nothing to check
            // the package against.
            if (string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                return "云端清单缺少 SHA256 签名，出于安全策略已拒绝升级";
            }

            var updatesDir = Path.Combine(_dataRoot, "updates");
            Directory.CreateDirectory(updatesDir);

            // Characters other than ASCII letters, digits, dot, hyphen and underscore become
            // underscores, so 1.2/3 becomes 1.2_3 and stays a single file-name part. The staging
            // name also adds a timestamp, so each attempt gets its own folder.
            var safeVersion = ToSafeFileToken(manifest.Version);
            var zipPath = Path.Combine(updatesDir, "weibianji_" + safeVersion + ".zip");
            var stagingDir = Path.Combine(updatesDir, $"staging_{safeVersion}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");

            // The using block closes the client and the file stream before hashing, so the zip is
            // complete and closed when ComputeSha256 reopens it.
            using (var downloadClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(3) })
            {
                downloadClient.DefaultRequestHeaders.UserAgent.ParseAdd("weibianji-updater/" + AppVersionInfo.Current);
                // ResponseHeadersRead lets the body stream straight to disk instead of being held
                // in memory first.
                using var response = await downloadClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    return $"下载更新包失败 HTTP {(int)response.StatusCode}";
                }

                // FileMode.Create overwrites a zip left by an earlier attempt at the same version.
                await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(fs);
            }

            var actualSha256 = ComputeSha256(zipPath);
            // ComputeSha256 returns lowercase hex; the manifest value is trimmed and compared
            // ignoring case.
            if (!string.Equals(actualSha256, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zipPath);
                // The message shows at most the first 12 characters of each hash.
                return $"SHA256 完整性校验失败（期望 {manifest.Sha256[..Math.Min(12, manifest.Sha256.Length)]}，实际 {actualSha256[..12]}）";
            }

            // Removes a leftover staging folder with the same name before extracting.
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, stagingDir, overwriteFiles: true);

            // Trailing separators are trimmed because the script appends its own backslash after
            // the app folder.
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Falls back to weibianji.exe in the app folder when the process path is not
            // available.
            var exePath = Environment.ProcessPath ?? Path.Combine(appDir, "weibianji.exe");
            var pid = Environment.ProcessId;

            var scriptPath = Path.Combine(updatesDir, "apply-update.cmd");
            var script = BuildUpgradeBatchScript(pid, stagingDir, appDir, exePath);
            await File.WriteAllTextAsync(scriptPath, script, Encoding.Default);

            // The doubled outer quotes keep a script path with spaces intact under cmd /c; the
            // script runs with no window.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"\"" + scriptPath + "\"\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = updatesDir
            });

            WindowDiagnosticLogger.Instance.Info($"SHA256 校验通过，已启动自升级脚本，退出旧进程 PID={pid} 升级至 v{manifest.Version}");
            // The exit is queued on the dispatcher instead of called directly, so this method can
            // return first; the script's wait loop holds off copying until this PID is gone.
            _dispatcher.BeginInvoke(_requestExit);
            return null;
        }
        catch (Exception ex)
        {
            // Any failure becomes a message. The downloaded zip is deleted only after a hash
            // mismatch and otherwise stays in place.
            return ex.Message;
        }
    }

    private static string ToSafeFileToken(string? value)
    {
        var sb = new StringBuilder();
        foreach (var ch in value ?? string.Empty)
            sb.Append(char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' or '_' ? ch : '_');
        return sb.ToString();
    }

    /// <summary>
    /// The script polls for the old PID about once a second (ping -n 2), force-kills it once
    /// RETRIES reaches 25, then copies the staging tree over the app folder, starts the exe and
    /// deletes the staging folder. Example: a process that exits after 3 s lets the copy start on
    /// about the fourth poll.
    /// </summary>
    private static string BuildUpgradeBatchScript(int pid, string stagingDir, string appDir, string exePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // 脚本以 UTF-8 写入，而 cmd 默认按 OEM 代码页读取；先切到 65001，含中文等字符的路径才不会乱码
        sb.AppendLine("chcp 65001 >NUL");
        sb.AppendLine("setlocal");
        sb.AppendLine("set /a RETRIES=0");
        sb.AppendLine(":waitloop");
        // tasklist lists the PID only while the process exists; find returns ERRORLEVEL 0 on a
        // match, which keeps the loop going.
        sb.AppendLine($"tasklist /FI \"PID eq {pid}\" 2>NUL | find /I \"{pid}\" >NUL");
        sb.AppendLine("if \"%ERRORLEVEL%\"==\"0\" (");
        sb.AppendLine("  set /a RETRIES+=1");
        sb.AppendLine("  if %RETRIES% GEQ 25 (");
        sb.AppendLine($"    taskkill /F /PID {pid} >NUL 2>NUL");
        sb.AppendLine("  )");
        sb.AppendLine("  ping 127.0.0.1 -n 2 >NUL");
        sb.AppendLine("  goto waitloop");
        sb.AppendLine(")");
        // /E copies all subfolders, including empty ones; /Y overwrites without asking; /I treats
        // the target as a folder.
        sb.AppendLine($"xcopy \"{stagingDir}\\*\" \"{appDir}\\\" /E /Y /I /Q >NUL 2>NUL");
        sb.AppendLine($"start \"\" \"{exePath}\"");
        sb.AppendLine($"rmdir /S /Q \"{stagingDir}\" >NUL 2>NUL");
        sb.AppendLine("endlocal");
        return sb.ToString();
    }

    /// <summary>
    /// The order sets the priority: the environment override first, then each existing config file
    /// (app folder before data folder), then any built-in URL not already listed.
    /// </summary>
    private List<string> LoadCandidateUrls()
    {
        var list = new List<string>();
        var env = Environment.GetEnvironmentVariable("WEIBIANJI_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(env))
            list.Add(env.Trim());

        foreach (var cfgPath in GetConfigPaths())
        {
            if (!File.Exists(cfgPath))
                continue;
            // Any error while reading or parsing a file is swallowed and that file is skipped, so
            // the other sources still apply.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
                var root = doc.RootElement;
                var cfUrl = ReadStr(root, "cloudflarePagesUrl");
                var githubRepo = ReadStr(root, "githubRepo");
                var branch = ReadStr(root, "githubBranch") ?? DefaultGitHubBranch;

                if (!string.IsNullOrWhiteSpace(cfUrl) || !string.IsNullOrWhiteSpace(githubRepo))
                {
                    list.AddRange(BuildUrls(cfUrl, githubRepo, branch));
                }

                var manifestUrl = ReadStr(root, "manifestUrl");
                if (!string.IsNullOrWhiteSpace(manifestUrl))
                    list.Add(manifestUrl.Trim());

                if (root.TryGetProperty("manifestUrls", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                            list.Add(item.GetString()!.Trim());
                    }
                }
            }
            catch
            {
            }
        }

        foreach (var builtInUrl in BuiltInManifestUrls)
        {
            if (!list.Contains(builtInUrl, StringComparer.OrdinalIgnoreCase))
                list.Add(builtInUrl);
        }

        // The final pass removes duplicates and keeps the first, highest-priority copy of each
        // URL.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void EnsureDefaultConfigFile()
    {
        // Errors are ignored; LoadCandidateUrls still falls back to the built-in URLs.
        try
        {
            var runtimePath = Path.Combine(_dataRoot, "update-config.json");
            var sourcePath = Path.Combine(AppContext.BaseDirectory, "update-config.json");
            // A config file shipped beside the exe overwrites the data-folder copy on every start.
            // Only when there is no shipped file is a default written, and even then an existing
            // data-folder file is kept.
            if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, runtimePath, overwrite: true);
                return;
            }

            if (File.Exists(runtimePath))
                return;

            var fallback = JsonSerializer.Serialize(new
            {
                enabled = true,
                cloudflarePagesUrl = DefaultCloudflarePagesUrl,
                githubRepo = DefaultGitHubRepo,
                githubBranch = DefaultGitHubBranch,
                manifestUrls = BuiltInManifestUrls
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(runtimePath, fallback, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private IEnumerable<string> GetConfigPaths()
    {
        // The app-folder file comes first, so its URLs rank above those from the data folder.
        yield return Path.Combine(AppContext.BaseDirectory, "update-config.json");
        yield return Path.Combine(_dataRoot, "update-config.json");
    }

    private static Uri ResolvePackageUri(string manifestUrl, string packageUrl)
    {
        // An absolute URL is used as is. Otherwise normal relative resolution replaces the last
        // segment of the manifest URL, so .../update/latest.json with pkg.zip gives
        // .../update/pkg.zip.
        if (Uri.TryCreate(packageUrl, UriKind.Absolute, out var absolute))
            return absolute;
        return new Uri(new Uri(manifestUrl), packageUrl);
    }

    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string? ReadStr(JsonElement element, string prop)
    {
        // Returns null for a missing property and for any value that is not a string, such as a
        // numeric version.
        return element.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
