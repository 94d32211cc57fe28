using System.Text.Json;
using Microsoft.Data.Sqlite;
using weibianji.App.Memos;

namespace weibianji.App.Sessions;

/// <summary>
/// Each query is filtered by app_id, so other apps' sessions are never returned.
/// </summary>
public sealed class SqliteSessionBindingStore(SqliteDatabase database, AppScope scope) : ISessionBindingStore
{
    private const string Columns = "id, display_name, ocr_aliases, title_fingerprint";

    public IReadOnlyList<SessionBinding> LoadAll()
    {
        return Query($"SELECT {Columns} FROM sessions WHERE app_id = $app ORDER BY display_name", ("$app", scope.AppId));
    }

    public SessionBinding? Get(string id)
    {
        return Query($"SELECT {Columns} FROM sessions WHERE app_id = $app AND id = $id", ("$app", scope.AppId), ("$id", id))
            .FirstOrDefault();
    }

    public SessionBinding? FindByDisplayName(string displayName)
    {
        // The name is trimmed to match what Create stores, so " Alice " finds "Alice". SQLite's
        // default = compares case-sensitively.
        return Query(
                $"SELECT {Columns} FROM sessions WHERE app_id = $app AND display_name = $name",
                ("$app", scope.AppId),
                ("$name", displayName.Trim()))
            .FirstOrDefault();
    }

    public SessionBinding Create(string displayName)
    {
        // The id is a 32-hex-digit GUID without dashes and also serves as the memo scope key.
        SessionBinding binding = new(Guid.NewGuid().ToString("N"), displayName.Trim(), [], string.Empty);
        // ocr_aliases and title_fingerprint take the column defaults '[]' and ''.
        database.Execute(
            "INSERT INTO sessions (id, app_id, display_name) VALUES ($id, $app, $name)",
            ("$id", binding.Id),
            ("$app", scope.AppId),
            ("$name", binding.DisplayName));
        return binding;
    }

    public void AddAlias(string id, string alias)
    {
        SessionBinding? binding = Get(id);
        // An unknown id is a no-op. An alias already present, ignoring case, is not added again.
        if (binding is null || binding.OcrAliases.Contains(alias, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // The whole JSON array is rewritten from the value just read.
        database.Execute(
            "UPDATE sessions SET ocr_aliases = $aliases WHERE app_id = $app AND id = $id",
            ("$aliases", JsonSerializer.Serialize(binding.OcrAliases.Append(alias))),
            ("$app", scope.AppId),
            ("$id", id));
    }

    public void SetFingerprint(string id, string fingerprint)
    {
        // An unknown id updates no row.
        database.Execute(
            "UPDATE sessions SET title_fingerprint = $fingerprint WHERE app_id = $app AND id = $id",
            ("$fingerprint", fingerprint),
            ("$app", scope.AppId),
            ("$id", id));
    }

    public string GetCurrentSessionId()
    {
        using SqliteConnection connection = database.Open();
        using SqliteCommand command = SqliteDatabase.Command(
            connection,
            "SELECT current_session_id FROM app_state WHERE app_id = $app ORDER BY rowid DESC LIMIT 1",
            ("$app", scope.AppId));
        // With no row, or a NULL value, this returns an empty string.
        return command.ExecuteScalar() as string ?? string.Empty;
    }

    public void SetCurrentSessionId(string id)
    {
        using SqliteConnection connection = database.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // Delete and insert share one transaction, which leaves exactly one row for this app.
        SqliteDatabase.Execute(connection, "DELETE FROM app_state WHERE app_id = $app", ("$app", scope.AppId));
        SqliteDatabase.Execute(
            connection,
            "INSERT INTO app_state (app_id, current_session_id) VALUES ($app, $id)",
            ("$app", scope.AppId),
            ("$id", id));
        transaction.Commit();
    }

    private List<SessionBinding> Query(string sql, params (string Name, object? Value)[] parameters)
    {
        return database.Query(
            sql,
            reader => new SessionBinding(
                reader.GetString(0),
                reader.GetString(1),
                JsonSerializer.Deserialize<string[]>(reader.GetString(2)) ?? [],
                reader.GetString(3)),
            parameters);
    }
}
