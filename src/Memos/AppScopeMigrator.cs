namespace weibianji.App.Memos;

/// <summary>把旧版本写下的、不带 app_id 的行归入默认应用（微信）；已归属的行不动，所以可反复执行。</summary>
public static class AppScopeMigrator
{
    public static void Migrate(SqliteDatabase database)
    {
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();
        foreach (string table in SqliteDatabase.ScopedTables)
        {
            SqliteDatabase.Execute(
                connection,
                $"UPDATE {table} SET app_id = $app WHERE app_id IS NULL OR app_id = ''",
                ("$app", AppScope.Default.AppId));
        }

        transaction.Commit();
    }
}
