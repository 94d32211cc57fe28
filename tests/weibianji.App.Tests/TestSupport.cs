using System.Drawing;
using Microsoft.Data.Sqlite;
using weibianji.App.Docking;
using weibianji.App.Memos;
using weibianji.App.Recognition;

namespace weibianji.App.Tests;

/// <summary>A data folder in a temporary directory, joined the way App.StartServices and the controller join it.</summary>
public sealed class TempData : IDisposable
{
    public TempData()
    {
        // A new GUID folder per instance keeps each test's database and logs apart.
        Directory = new LocalDataDirectoryService(Path.Combine(Path.GetTempPath(), "weibianji-tests", Guid.NewGuid().ToString("N")));
        Directory.EnsureCreated();
        Database = new SqliteDatabase(Directory.DatabasePath);
        Database.Initialize();
        // Scope migration runs on the database once it has been initialised.
        AppScopeMigrator.Migrate(Database);
        Logger = new MemoOperationLogger(Directory.LogsDirectory);
    }

    public LocalDataDirectoryService Directory { get; }

    public SqliteDatabase Database { get; }

    public MemoOperationLogger Logger { get; }

    public AppRuntime Runtime(IConversationAppAdapter? adapter = null, IOcrProbeService? ocr = null)
    {
        // By default this uses WeChat and an OCR fake whose probes fail until a test sets answers.
        return new AppRuntime(adapter ?? new WeChatAdapter(), Database, Logger, ocr ?? new FakeOcr("fake"));
    }

    public void Sql(string sql)
    {
        using SqliteConnection connection = Database.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open. Clearing the pools first lets the
        // folder be deleted.
        SqliteConnection.ClearAllPools();
        System.IO.Directory.Delete(Directory.RootDirectory, recursive: true);
    }
}

/// <summary>A second conversation app, to show that scopes are kept apart.</summary>
public sealed class OtherAdapter : IConversationAppAdapter
{
    public AppScope Scope { get; } = new("other", "其他");

    /// <summary>
    /// This is an exact, case-sensitive match.
    /// </summary>
    public bool OwnsProcess(string processName) => processName == "Other";

    public Rectangle TitleRegion(Size windowSize, double scale) => Rectangle.Empty;

    public Rectangle MessageRegion(Size windowSize, double scale) => Rectangle.Empty;
}

/// <summary>An OCR engine whose answers a test sets; it never reads the bitmap.</summary>
public sealed class FakeOcr(string name) : IOcrProbeService
{
    public OcrTitleResult Title { get; set; } = OcrTitleResult.Failure(name, "no title");

    public OcrChatResult Chat { get; set; } = OcrChatResult.Failure(name, "no chat");

    /// <summary>
    /// Both probes count towards this, title and chat alike.
    /// </summary>
    public int Calls { get; private set; }

    public string Name => name;

    public OcrTitleResult ProbeTitle(Bitmap titleBitmap)
    {
        Calls++;
        return Title;
    }

    public OcrChatResult ProbeChat(Bitmap chatBitmap)
    {
        Calls++;
        return Chat;
    }

    public void SetTitle(string text) => Title = new OcrTitleResult(true, text, [text], name);

    /// <summary>
    /// Every line gets a fixed confidence of 0.9 and empty bounds.
    /// </summary>
    public void SetChat(params string[] lines) =>
        Chat = new OcrChatResult(true, lines.Select(l => new OcrLine(l, 0.9, Rectangle.Empty)).ToList(), name);
}
