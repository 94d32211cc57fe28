using System.IO;

namespace weibianji.App.Memos;

/// <summary>本地数据目录：数据库、日志与图片附件都放在同一根目录下，便于用户整体备份或清空。</summary>
public sealed class LocalDataDirectoryService
{
    /// <param name="root">数据根目录；null 表示用户本地应用数据目录下的 weibianji。</param>
    public LocalDataDirectoryService(string? root)
    {
        RootDirectory = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "weibianji");
    }

    public string RootDirectory { get; }

    public string DatabasePath => Path.Combine(RootDirectory, "weibianji.db");

    public string LogsDirectory => Path.Combine(RootDirectory, "logs");

    public string AttachmentsDirectory => Path.Combine(RootDirectory, "attachments");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(AttachmentsDirectory);
    }
}
