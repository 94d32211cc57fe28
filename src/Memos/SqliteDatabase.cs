using Microsoft.Data.Sqlite;

namespace weibianji.App.Memos;

/// <summary>
/// SQLite 数据库：每张表的每一行都带 app_id，这样多个会话应用共用一个库而互不可见。
/// 存储类每次操作各开一个连接，后台识别线程与界面线程因此不必共享连接。
/// </summary>
public sealed class SqliteDatabase(string path)
{
    /// <summary>迁移器要逐一补齐 app_id 的表。</summary>
    internal static readonly string[] ScopedTables = ["todos", "memos", "archives", "sessions", "app_state"];

    /// <summary>
    /// The builder escapes the path, so a path with ';' or quotes stays one DataSource.
    /// </summary>
    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();

    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    public SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        return connection;
    }

    public void Initialize()
    {
        using SqliteConnection connection = Open();
        // IF NOT EXISTS makes this safe to run on every start, but existing tables are never
        // altered. app_id allows NULL, so rows without it can exist until the migrator fills them.
        // memos has neither an id nor a unique key.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS todos (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                app_id TEXT,
                scope_key TEXT NOT NULL,
                content TEXT NOT NULL DEFAULT '',
                attachments TEXT NOT NULL DEFAULT '[]',
                sort_order INTEGER NOT NULL DEFAULT 0,
                updated_at INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_todos_scope ON todos (app_id, scope_key, sort_order);
            CREATE TABLE IF NOT EXISTS memos (
                app_id TEXT,
                scope_key TEXT NOT NULL,
                content TEXT NOT NULL DEFAULT '',
                attachments TEXT NOT NULL DEFAULT '[]',
                updated_at INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS archives (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                app_id TEXT,
                scope_key TEXT NOT NULL,
                content TEXT NOT NULL DEFAULT '',
                attachments TEXT NOT NULL DEFAULT '[]',
                archived_at INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS sessions (
                id TEXT PRIMARY KEY,
                app_id TEXT,
                display_name TEXT NOT NULL,
                ocr_aliases TEXT NOT NULL DEFAULT '[]',
                title_fingerprint TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS app_state (
                app_id TEXT,
                current_session_id TEXT NOT NULL DEFAULT '');
            """);
    }

    /// <summary>清空全部应用的备忘、存档、会话绑定与当前会话记录。</summary>
    public void DeleteAllData()
    {
        using SqliteConnection connection = Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // This clears every app's rows, not only the current scope. The single transaction means
        // either all tables are emptied or none are. Only the fixed table names reach the
        // interpolated SQL.
        foreach (string table in ScopedTables)
        {
            Execute(connection, $"DELETE FROM {table}");
        }

        transaction.Commit();
    }

    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        using SqliteConnection connection = Open();
        // All rows are read into the list before this method's connection is disposed.
        return Query(connection, sql, read, parameters);
    }

    internal static List<T> Query<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = Command(connection, sql, parameters);
        using SqliteDataReader reader = command.ExecuteReader();
        List<T> rows = [];
        while (reader.Read())
        {
            // read is called once per row and must not keep the reader.
            rows.Add(read(reader));
        }

        return rows;
    }

    internal int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using SqliteConnection connection = Open();
        return Execute(connection, sql, parameters);
    }

    internal static int Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    internal static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
        {
            // A C# null is bound as SQL NULL through DBNull.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        // The caller disposes the command.
        return command;
    }
}
