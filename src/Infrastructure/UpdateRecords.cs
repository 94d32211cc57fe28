namespace weibianji.App.Infrastructure;

/// <summary>一次更新检查的结果；<see cref="Message"/> 是给用户看的说明。</summary>
public sealed record UpdateCheckResult(
    bool ManifestFound,
    bool UpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string Message,
    string? SourceUrl);

/// <summary>云端更新清单 latest.json 的内容。</summary>
public sealed record UpdateManifest(
    string Version,
    string BuildId,
    string PackageUrl,
    string Sha256,
    string PublishedAt,
    string Notes);
