using Microsoft.Data.Sqlite;

namespace weibianji.App.Memos;

/// <summary>所有备忘窗口的数据：跨本应用全部范围列出待办与非空的旧版备忘，并带上所属会话的名称。</summary>
public sealed class SqliteCurrentMemoOverviewStore(SqliteDatabase database, AppScope scope) : ICurrentMemoOverviewStore
{
    private const string UnboundObjectName = "未绑定会话";

    public IReadOnlyList<CurrentMemoOverviewItem> LoadAllActiveMemos()
    {
        List<CurrentMemoOverviewItem> items = database.Query(
            """
            SELECT t.scope_key, t.content, t.attachments, t.updated_at, 1, t.id, s.display_name
            FROM todos t LEFT JOIN sessions s ON s.id = t.scope_key AND s.app_id = t.app_id
            WHERE t.app_id = $app
            UNION ALL
            SELECT m.scope_key, m.content, m.attachments, m.updated_at, 0, 0, s.display_name
            FROM memos m LEFT JOIN sessions s ON s.id = m.scope_key AND s.app_id = m.app_id
            WHERE m.app_id = $app AND (m.content <> '' OR m.attachments <> '[]')
            """,
            ReadItem,
            ("$app", scope.AppId));
        return items.OrderByDescending(i => i.UpdatedAt).ToList();
    }

    private static CurrentMemoOverviewItem ReadItem(SqliteDataReader reader)
    {
        string content = reader.GetString(1);
        IReadOnlyList<MemoAttachment> attachments = SqliteCurrentMemoStore.ParseAttachments(reader.GetString(2));
        long updated = reader.GetInt64(3);
        string? name = reader.IsDBNull(6) ? null : reader.GetString(6);
        return new CurrentMemoOverviewItem(
            ScopeKey: reader.GetString(0),
            ObjectName: name ?? UnboundObjectName,
            Content: content,
            Summary: MemoOverviewText.BuildSummary(content, attachments.Count),
            UpdatedAt: updated > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(updated) : DateTimeOffset.MinValue,
            IsBound: name is not null,
            IsTodo: reader.GetInt64(4) == 1,
            TodoId: reader.GetInt64(5),
            Attachments: attachments);
    }
}
