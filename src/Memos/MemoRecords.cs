namespace weibianji.App.Memos;

/// <summary>存放在附件目录中的一张图片；只记文件名，目录由 <see cref="MemoAttachmentStore"/> 决定。</summary>
public sealed record MemoAttachment(string FileName);

/// <summary>一条待办：当前会话备忘的基本单位，按保存的顺序显示。</summary>
public sealed record MemoTodo(long Id, string ScopeKey, string Content, IReadOnlyList<MemoAttachment> Attachments)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && Attachments.Count == 0;
}

/// <summary>旧版每个范围只有一条的备忘；侧边栏加载时把它升级为第一条待办。</summary>
public sealed record CurrentMemo(string Content, IReadOnlyList<MemoAttachment> Attachments)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && Attachments.Count == 0;
}

/// <summary>历史存档中的一条。</summary>
public sealed record ArchivedMemo(long Id, string ScopeKey, string Content, IReadOnlyList<MemoAttachment> Attachments);

/// <summary>存档时选择移入存档的部分；名称与侧边栏选择层按钮的 Tag 一致。</summary>
public enum ArchiveContentKind
{
    Full,
    ImagesOnly,
    TextOnly,
}

/// <summary>所有备忘窗口中的一行：一条待办或一条非空的旧版备忘。</summary>
public sealed record CurrentMemoOverviewItem(
    string ScopeKey,
    string ObjectName,
    string Content,
    string Summary,
    DateTimeOffset UpdatedAt,
    bool IsBound,
    bool IsTodo,
    long TodoId,
    IReadOnlyList<MemoAttachment> Attachments);

public static class MemoOverviewText
{
    private const int MaxSummaryLength = 40;

    /// <summary>取正文第一行作摘要，过长截断，并注明图片数量。</summary>
    public static string BuildSummary(string? content, int imageCount)
    {
        // Blank lines and the spaces around each line are dropped. For example, "\n  hi \nthere"
        // gives "hi".
        string firstLine = (content ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? string.Empty;
        if (firstLine.Length > MaxSummaryLength)
        {
            // For a 45-character first line, the summary is its first 40 characters plus "…".
            firstLine = firstLine[..MaxSummaryLength] + "…";
        }

        string images = imageCount > 0 ? $"[图片×{imageCount}]" : string.Empty;
        // No text with 2 images gives "[图片×2]". "hi" with 2 images gives "hi [图片×2]". No text and
        // no images gives an empty string.
        return firstLine.Length == 0 ? images : images.Length == 0 ? firstLine : firstLine + " " + images;
    }
}
