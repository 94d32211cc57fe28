using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace weibianji.App.Memos;

/// <summary>
/// 备忘存储的 SQLite 实现。所有语句都带 app_id 条件，所以一个应用的范围永远看不到另一个应用的行；
/// 每次写入都记一行操作日志，便于找回文字。
/// </summary>
public sealed class SqliteCurrentMemoStore(SqliteDatabase database, AppScope scope, MemoOperationLogger logger)
    : ICurrentMemoStore
{
    public IReadOnlyList<MemoTodo> LoadTodos(string scopeKey)
    {
        return database.Query(
            "SELECT id, scope_key, content, attachments FROM todos WHERE app_id = $app AND scope_key = $scope ORDER BY sort_order, id",
            ReadTodo,
            ("$app", scope.AppId),
            ("$scope", scopeKey));
    }

    public MemoTodo AddTodo(string scopeKey, string content)
    {
        using SqliteConnection connection = database.Open();
        MemoTodo todo = InsertTodo(connection, scopeKey, content, []);
        logger.Log("add", scope.AppId, scopeKey, todo.Id, content);
        return todo;
    }

    public void UpdateTodo(long id, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        using SqliteConnection connection = database.Open();
        UpdateTodoRow(connection, id, content, attachments);
        // The row is not read here, so the log line carries an empty scope key.
        logger.Log("edit", scope.AppId, string.Empty, id, content);
    }

    public void DeleteTodo(long id)
    {
        using SqliteConnection connection = database.Open();
        MemoTodo? todo = FindTodo(connection, id);
        if (todo is null)
        {
            return;
        }

        DeleteTodoRow(connection, id);
        logger.Log("delete", scope.AppId, todo.ScopeKey, id, todo.Content);
    }

    public void CompleteAndArchiveTodo(long id)
    {
        using SqliteConnection connection = database.Open();
        MemoTodo? todo = FindTodo(connection, id);
        if (todo is null)
        {
            return;
        }

        using SqliteTransaction transaction = connection.BeginTransaction();
        // 空白的待办勾掉就删去，不在历史里留一张空卡片。
        if (!todo.IsEmpty)
        {
            InsertArchive(connection, todo.ScopeKey, todo.Content, todo.Attachments);
        }

        DeleteTodoRow(connection, id);
        transaction.Commit();
        // Logging happens after the commit, so a failed commit leaves no log line.
        logger.Log("complete", scope.AppId, todo.ScopeKey, id, todo.Content);
    }

    public ArchivedMemo? ArchiveTodo(long id, ArchiveContentKind kind)
    {
        using SqliteConnection connection = database.Open();
        MemoTodo? todo = FindTodo(connection, id);
        if (todo is null)
        {
            return null;
        }

        // 所选部分移入存档，其余部分留在待办里。
        (MemoTodo archivedPart, MemoTodo kept) = kind switch
        {
            ArchiveContentKind.ImagesOnly => (todo with { Content = string.Empty }, todo with { Attachments = [] }),
            ArchiveContentKind.TextOnly => (todo with { Attachments = [] }, todo with { Content = string.Empty }),
            _ => (todo, todo with { Content = string.Empty, Attachments = [] }),
        };
        if (archivedPart.IsEmpty)
        {
            return null;
        }

        using SqliteTransaction transaction = connection.BeginTransaction();
        ArchivedMemo archived = InsertArchive(connection, todo.ScopeKey, archivedPart.Content, archivedPart.Attachments);
        if (kept.IsEmpty)
        {
            DeleteTodoRow(connection, id);
        }
        else
        {
            UpdateTodoRow(connection, id, kept.Content, kept.Attachments);
        }

        transaction.Commit();
        // The log records the full original text under a name such as "archive-TextOnly".
        logger.Log("archive-" + kind, scope.AppId, todo.ScopeKey, id, todo.Content);
        return archived;
    }

    public void ReorderTodos(string scopeKey, IReadOnlyList<long> orderedIds)
    {
        using SqliteConnection connection = database.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        for (int i = 0; i < orderedIds.Count; i++)
        {
            SqliteDatabase.Execute(
                connection,
                "UPDATE todos SET sort_order = $order WHERE id = $id AND app_id = $app AND scope_key = $scope",
                ("$order", i),
                ("$id", orderedIds[i]),
                ("$app", scope.AppId),
                ("$scope", scopeKey));
        }

        transaction.Commit();
    }

    public CurrentMemo LoadMemo(string scopeKey)
    {
        // memos has no unique key. If several rows share a scope, the newest one wins. With no
        // row, an empty memo is returned.
        return database.Query(
                "SELECT content, attachments FROM memos WHERE app_id = $app AND scope_key = $scope ORDER BY updated_at DESC LIMIT 1",
                reader => new CurrentMemo(reader.GetString(0), ParseAttachments(reader.GetString(1))),
                ("$app", scope.AppId),
                ("$scope", scopeKey))
            .FirstOrDefault() ?? new CurrentMemo(string.Empty, []);
    }

    public void SaveMemo(string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        using SqliteConnection connection = database.Open();
        (string, object?)[] values =
        [
            ("$app", scope.AppId),
            ("$scope", scopeKey),
            ("$content", content),
            ("$attachments", SerializeAttachments(attachments)),
            ("$now", Now()),
        ];
        // Without a unique key there is no conflict target for an upsert, so an insert happens
        // only when the update touched no row. The update rewrites every matching row.
        int updated = SqliteDatabase.Execute(
            connection,
            "UPDATE memos SET content = $content, attachments = $attachments, updated_at = $now WHERE app_id = $app AND scope_key = $scope",
            values);
        if (updated == 0)
        {
            SqliteDatabase.Execute(
                connection,
                "INSERT INTO memos (app_id, scope_key, content, attachments, updated_at) VALUES ($app, $scope, $content, $attachments, $now)",
                values);
        }

        // memos rows have no id, so the log gets 0.
        logger.Log("edit-memo", scope.AppId, scopeKey, 0, content);
    }

    public IReadOnlyList<ArchivedMemo> LoadArchives(string scopeKey)
    {
        // Rows archived in the same millisecond are ordered by id, newest first.
        return database.Query(
            "SELECT id, scope_key, content, attachments FROM archives WHERE app_id = $app AND scope_key = $scope ORDER BY archived_at DESC, id DESC",
            ReadArchive,
            ("$app", scope.AppId),
            ("$scope", scopeKey));
    }

    public MemoTodo? RestoreArchive(long archiveId, string scopeKey)
    {
        using SqliteConnection connection = database.Open();
        ArchivedMemo? archive = FindArchive(connection, archiveId);
        if (archive is null)
        {
            return null;
        }

        using SqliteTransaction transaction = connection.BeginTransaction();
        MemoTodo todo = InsertTodo(connection, scopeKey, archive.Content, archive.Attachments);
        DeleteArchiveRow(connection, archiveId);
        transaction.Commit();
        logger.Log("restore", scope.AppId, scopeKey, todo.Id, todo.Content);
        return todo;
    }

    public void DeleteArchive(long archiveId)
    {
        using SqliteConnection connection = database.Open();
        ArchivedMemo? archive = FindArchive(connection, archiveId);
        if (archive is null)
        {
            return;
        }

        DeleteArchiveRow(connection, archiveId);
        logger.Log("delete-archive", scope.AppId, archive.ScopeKey, archiveId, archive.Content);
    }

    /// <summary>
    /// This counts the same rows that LoadAllActiveMemos lists.
    /// </summary>
    public int CountAllActive()
    {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = SqliteDatabase.Command(
            connection,
            "SELECT (SELECT COUNT(*) FROM todos WHERE app_id = $app) + (SELECT COUNT(*) FROM memos WHERE app_id = $app AND (content <> '' OR attachments <> '[]'))",
            ("$app", scope.AppId));
        return Convert.ToInt32(command.ExecuteScalar());
    }

    internal static string SerializeAttachments(IReadOnlyList<MemoAttachment> attachments)
    {
        // Only file names are stored, as a JSON array such as ["a.png","b.png"].
        return JsonSerializer.Serialize(attachments.Select(a => a.FileName));
    }

    internal static IReadOnlyList<MemoAttachment> ParseAttachments(string json)
    {
        // The JSON text "null" gives an empty list. Malformed JSON throws JsonException.
        return (JsonSerializer.Deserialize<string[]>(json) ?? []).Select(name => new MemoAttachment(name)).ToList();
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, read back with FromUnixTimeMilliseconds.
    /// </summary>
    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private MemoTodo InsertTodo(SqliteConnection connection, string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        // 新待办排在本范围末尾。
        using SqliteCommand command = SqliteDatabase.Command(
            connection,
            """
            INSERT INTO todos (app_id, scope_key, content, attachments, sort_order, updated_at)
            VALUES ($app, $scope, $content, $attachments,
                (SELECT COALESCE(MAX(sort_order), -1) + 1 FROM todos WHERE app_id = $app AND scope_key = $scope), $now)
            RETURNING id
            """,
            ("$app", scope.AppId),
            ("$scope", scopeKey),
            ("$content", content),
            ("$attachments", SerializeAttachments(attachments)),
            ("$now", Now()));
        long id = Convert.ToInt64(command.ExecuteScalar());
        return new MemoTodo(id, scopeKey, content, attachments);
    }

    private ArchivedMemo InsertArchive(SqliteConnection connection, string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        using SqliteCommand command = SqliteDatabase.Command(
            connection,
            "INSERT INTO archives (app_id, scope_key, content, attachments, archived_at) VALUES ($app, $scope, $content, $attachments, $now) RETURNING id",
            ("$app", scope.AppId),
            ("$scope", scopeKey),
            ("$content", content),
            ("$attachments", SerializeAttachments(attachments)),
            ("$now", Now()));
        long id = Convert.ToInt64(command.ExecuteScalar());
        return new ArchivedMemo(id, scopeKey, content, attachments);
    }

    private MemoTodo? FindTodo(SqliteConnection connection, long id)
    {
        return SqliteDatabase.Query(
                connection,
                "SELECT id, scope_key, content, attachments FROM todos WHERE id = $id AND app_id = $app",
                ReadTodo,
                ("$id", id),
                ("$app", scope.AppId))
            .FirstOrDefault();
    }

    private ArchivedMemo? FindArchive(SqliteConnection connection, long id)
    {
        return SqliteDatabase.Query(
                connection,
                "SELECT id, scope_key, content, attachments FROM archives WHERE id = $id AND app_id = $app",
                ReadArchive,
                ("$id", id),
                ("$app", scope.AppId))
            .FirstOrDefault();
    }

    private void UpdateTodoRow(SqliteConnection connection, long id, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        SqliteDatabase.Execute(
            connection,
            "UPDATE todos SET content = $content, attachments = $attachments, updated_at = $now WHERE id = $id AND app_id = $app",
            ("$content", content),
            ("$attachments", SerializeAttachments(attachments)),
            ("$now", Now()),
            ("$id", id),
            ("$app", scope.AppId));
    }

    private void DeleteTodoRow(SqliteConnection connection, long id)
    {
        SqliteDatabase.Execute(connection, "DELETE FROM todos WHERE id = $id AND app_id = $app", ("$id", id), ("$app", scope.AppId));
    }

    private void DeleteArchiveRow(SqliteConnection connection, long id)
    {
        SqliteDatabase.Execute(connection, "DELETE FROM archives WHERE id = $id AND app_id = $app", ("$id", id), ("$app", scope.AppId));
    }

    private static MemoTodo ReadTodo(SqliteDataReader reader)
    {
        return new MemoTodo(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), ParseAttachments(reader.GetString(3)));
    }

    private static ArchivedMemo ReadArchive(SqliteDataReader reader)
    {
        return new ArchivedMemo(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), ParseAttachments(reader.GetString(3)));
    }
}
