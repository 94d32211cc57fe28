using System.Globalization;
using System.IO;
using weibianji.App.Infrastructure;

namespace weibianji.App.Memos;

/// <summary>
/// 每次备忘写入（新增、编辑、完成、存档、恢复、删除）都追加一行到日志目录，
/// 这样误删或覆盖的文字仍能从日志中找回。
/// </summary>
public sealed class MemoOperationLogger(string logsDirectory)
{
    private readonly object _lock = new();

    public void Log(string operation, string appId, string scopeKey, long id, string content)
    {
        string line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} [{operation}] app={appId} scope={scopeKey} id={id} | {content.Replace("\r", string.Empty).Replace("\n", "\\n")}{Environment.NewLine}");
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(logsDirectory);
                File.AppendAllText(Path.Combine(logsDirectory, "memo-operations.log"), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 操作日志只是兜底，写不进去不能让备忘本身的保存失败。
            WindowDiagnosticLogger.Instance.Warn("备忘操作日志写入失败：" + ex.Message);
        }
    }
}
