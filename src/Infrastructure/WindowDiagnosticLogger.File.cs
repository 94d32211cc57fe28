using System.IO;

namespace weibianji.App.Infrastructure;

public sealed partial class WindowDiagnosticLogger
{
    /// <summary>每天一个日志文件；Configure 之前不写文件，写失败也不外抛，诊断日志不能拖垮程序。</summary>
    private void AppendToFile(string line)
    {
        string? directory = _logDirectory;
        if (directory is null)
        {
            return;
        }

        try
        {
            lock (_fileLock)
            {
                File.AppendAllText(
                    Path.Combine(directory, $"diagnostic-{DateTime.Now:yyyyMMdd}.log"),
                    line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 只能丢掉这一行：在这里再写日志会递归回到同一个失败的文件。
        }
    }
}
