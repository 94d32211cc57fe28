namespace weibianji.App.Memos;

/// <summary>一个会话应用的备忘存储：待办、旧版单条备忘与历史存档，均按范围键（会话）分开。</summary>
public interface ICurrentMemoStore
{
    IReadOnlyList<MemoTodo> LoadTodos(string scopeKey);

    MemoTodo AddTodo(string scopeKey, string content);

    void UpdateTodo(long id, string content, IReadOnlyList<MemoAttachment> attachments);

    void DeleteTodo(long id);

    void CompleteAndArchiveTodo(long id);

    /// <summary>把所选部分移入存档；所选部分为空时返回 null。</summary>
    ArchivedMemo? ArchiveTodo(long id, ArchiveContentKind kind);

    void ReorderTodos(string scopeKey, IReadOnlyList<long> orderedIds);

    CurrentMemo LoadMemo(string scopeKey);

    void SaveMemo(string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments);

    IReadOnlyList<ArchivedMemo> LoadArchives(string scopeKey);

    /// <summary>把存档恢复为指定范围的一条待办；存档已不存在时返回 null。</summary>
    MemoTodo? RestoreArchive(long archiveId, string scopeKey);

    void DeleteArchive(long archiveId);

    /// <summary>本应用所有范围的活动备忘条数，与所有备忘窗口列出的条目一致。</summary>
    int CountAllActive();
}

public interface ICurrentMemoOverviewStore
{
    /// <summary>本应用所有范围的待办与非空旧版备忘，最近更新的在前。</summary>
    IReadOnlyList<CurrentMemoOverviewItem> LoadAllActiveMemos();
}
