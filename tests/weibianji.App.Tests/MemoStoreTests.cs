using weibianji.App.Docking;
using weibianji.App.Memos;

namespace weibianji.App.Tests;

public sealed class MemoStoreTests : IDisposable
{
    private readonly TempData _data = new();
    private readonly AppRuntime _runtime;
    private readonly ICurrentMemoStore _memos;
    private readonly string _scope;

    public MemoStoreTests()
    {
        _runtime = _data.Runtime();
        _memos = _runtime.Memos;
        _scope = _runtime.ScopeKeyFor(null);
    }

    public void Dispose() => _data.Dispose();

    private static readonly MemoAttachment Image = new("a.png");

    [Fact]
    public void Added_todos_load_in_order_and_a_new_one_goes_last()
    {
        long first = _memos.AddTodo(_scope, "一").Id;
        long second = _memos.AddTodo(_scope, "二").Id;
        long third = _memos.AddTodo(_scope, "三").Id;

        Assert.Equal([first, second, third], _memos.LoadTodos(_scope).Select(t => t.Id));
    }

    [Fact]
    public void Edit_saves_text_and_images()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "旧");

        _memos.UpdateTodo(todo.Id, "新", [Image]);

        MemoTodo loaded = Assert.Single(_memos.LoadTodos(_scope));
        Assert.Equal("新", loaded.Content);
        Assert.Equal([Image], loaded.Attachments);
    }

    [Fact]
    public void Reorder_saves_the_new_order_and_a_later_todo_still_goes_last()
    {
        long a = _memos.AddTodo(_scope, "a").Id;
        long b = _memos.AddTodo(_scope, "b").Id;

        _memos.ReorderTodos(_scope, [b, a]);
        long c = _memos.AddTodo(_scope, "c").Id;

        Assert.Equal([b, a, c], _memos.LoadTodos(_scope).Select(t => t.Id));
    }

    [Fact]
    public void Complete_moves_the_whole_todo_into_the_archive_and_removes_a_blank_one()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "买票");
        _memos.UpdateTodo(todo.Id, "买票", [Image]);
        MemoTodo blank = _memos.AddTodo(_scope, string.Empty);

        _memos.CompleteAndArchiveTodo(todo.Id);
        _memos.CompleteAndArchiveTodo(blank.Id);

        Assert.Empty(_memos.LoadTodos(_scope));
        ArchivedMemo archived = Assert.Single(_memos.LoadArchives(_scope));
        Assert.Equal("买票", archived.Content);
        Assert.Equal([Image], archived.Attachments);
    }

    [Fact]
    public void Delete_removes_the_todo_and_is_written_to_the_operation_log()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "会被删掉的文字");

        _memos.DeleteTodo(todo.Id);

        Assert.Empty(_memos.LoadTodos(_scope));
        string log = File.ReadAllText(Path.Combine(_data.Directory.LogsDirectory, "memo-operations.log"));
        Assert.Contains("[delete]", log);
        Assert.Contains("会被删掉的文字", log);
    }

    [Fact]
    public void Archive_full_takes_text_and_images_and_removes_the_todo()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "文字");
        _memos.UpdateTodo(todo.Id, "文字", [Image]);

        ArchivedMemo? archived = _memos.ArchiveTodo(todo.Id, ArchiveContentKind.Full);

        Assert.NotNull(archived);
        Assert.Equal(("文字", 1), (archived.Content, archived.Attachments.Count));
        Assert.Empty(_memos.LoadTodos(_scope));
    }

    [Fact]
    public void Archive_images_only_leaves_the_text_in_the_todo()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "文字");
        _memos.UpdateTodo(todo.Id, "文字", [Image]);

        ArchivedMemo? archived = _memos.ArchiveTodo(todo.Id, ArchiveContentKind.ImagesOnly);

        Assert.Equal((string.Empty, 1), (archived!.Content, archived.Attachments.Count));
        MemoTodo kept = Assert.Single(_memos.LoadTodos(_scope));
        Assert.Equal(("文字", 0), (kept.Content, kept.Attachments.Count));
    }

    [Fact]
    public void Archive_text_only_leaves_the_images_and_a_todo_left_empty_is_removed()
    {
        MemoTodo withImage = _memos.AddTodo(_scope, "文字");
        _memos.UpdateTodo(withImage.Id, "文字", [Image]);
        MemoTodo textOnly = _memos.AddTodo(_scope, "只有文字");

        _memos.ArchiveTodo(withImage.Id, ArchiveContentKind.TextOnly);
        _memos.ArchiveTodo(textOnly.Id, ArchiveContentKind.TextOnly);

        MemoTodo kept = Assert.Single(_memos.LoadTodos(_scope));
        Assert.Equal((withImage.Id, string.Empty, 1), (kept.Id, kept.Content, kept.Attachments.Count));
        Assert.Equal(2, _memos.LoadArchives(_scope).Count);
    }

    [Fact]
    public void Archiving_an_empty_part_returns_null_and_keeps_the_todo()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "只有文字");

        Assert.Null(_memos.ArchiveTodo(todo.Id, ArchiveContentKind.ImagesOnly));
        Assert.Single(_memos.LoadTodos(_scope));
        Assert.Empty(_memos.LoadArchives(_scope));
    }

    [Fact]
    public void Restore_turns_an_archive_into_a_todo_of_the_given_scope_once()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "恢复我");
        _memos.CompleteAndArchiveTodo(todo.Id);
        long archiveId = _memos.LoadArchives(_scope).Single().Id;

        MemoTodo? restored = _memos.RestoreArchive(archiveId, "other-scope");

        Assert.Equal("恢复我", restored!.Content);
        Assert.Equal("恢复我", Assert.Single(_memos.LoadTodos("other-scope")).Content);
        Assert.Empty(_memos.LoadArchives(_scope));
        Assert.Null(_memos.RestoreArchive(archiveId, _scope));
    }

    [Fact]
    public void Delete_archive_removes_it()
    {
        MemoTodo todo = _memos.AddTodo(_scope, "x");
        _memos.CompleteAndArchiveTodo(todo.Id);

        _memos.DeleteArchive(_memos.LoadArchives(_scope).Single().Id);

        Assert.Empty(_memos.LoadArchives(_scope));
    }

    [Fact]
    public void Older_memo_is_saved_loaded_and_emptied()
    {
        Assert.True(_memos.LoadMemo(_scope).IsEmpty);

        _memos.SaveMemo(_scope, "旧备忘", [Image]);
        CurrentMemo memo = _memos.LoadMemo(_scope);
        Assert.Equal(("旧备忘", 1), (memo.Content, memo.Attachments.Count));

        _memos.SaveMemo(_scope, string.Empty, []);
        Assert.True(_memos.LoadMemo(_scope).IsEmpty);
    }

    [Fact]
    public void Overview_lists_todos_and_older_memos_across_scopes_newest_first_with_names()
    {
        var binding = _runtime.Sessions.Create("项目群");
        _memos.SaveMemo(_scope, "未绑定的旧备忘", []);
        _memos.SaveMemo("empty-scope", string.Empty, []);
        Thread.Sleep(5);
        MemoTodo todo = _memos.AddTodo(binding.Id, "发周报");

        IReadOnlyList<CurrentMemoOverviewItem> items = _runtime.Overview.LoadAllActiveMemos();

        Assert.Equal(2, items.Count);
        Assert.Equal((binding.Id, "项目群", true, true, todo.Id), (items[0].ScopeKey, items[0].ObjectName, items[0].IsBound, items[0].IsTodo, items[0].TodoId));
        Assert.Equal(("未绑定会话", false, false), (items[1].ObjectName, items[1].IsBound, items[1].IsTodo));
        Assert.Equal(2, _memos.CountAllActive());
    }

    [Fact]
    public void One_apps_scopes_never_show_another_apps_rows()
    {
        AppRuntime other = _data.Runtime(new OtherAdapter());
        MemoTodo todo = other.Memos.AddTodo("shared-key", "别的应用");

        Assert.Empty(_memos.LoadTodos("shared-key"));
        Assert.Empty(_runtime.Overview.LoadAllActiveMemos());
        Assert.Equal(0, _memos.CountAllActive());
        _memos.DeleteTodo(todo.Id);
        Assert.Single(other.Memos.LoadTodos("shared-key"));
    }

    [Fact]
    public void Migration_moves_rows_without_an_app_into_the_default_app_and_can_run_again()
    {
        _data.Sql("INSERT INTO todos (scope_key, content, updated_at) VALUES ('old-scope', '旧版待办', 1)");
        _data.Sql("INSERT INTO sessions (id, display_name) VALUES ('old-scope', '老会话')");

        AppScopeMigrator.Migrate(_data.Database);
        AppScopeMigrator.Migrate(_data.Database);

        Assert.Equal("旧版待办", Assert.Single(_memos.LoadTodos("old-scope")).Content);
        Assert.Equal("老会话", _runtime.Sessions.Get("old-scope")!.DisplayName);
        Assert.Empty(_data.Runtime(new OtherAdapter()).Memos.LoadTodos("old-scope"));
    }

    [Fact]
    public void Attachments_are_saved_as_files_resolved_and_deleted()
    {
        MemoAttachmentStore attachments = new(_data.Directory.AttachmentsDirectory);

        MemoAttachment saved = attachments.Save([1, 2, 3], ".png");
        string? path = attachments.ResolvePath(saved);

        Assert.EndsWith(".png", saved.FileName);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path!));
        attachments.Delete(saved);
        Assert.Null(attachments.ResolvePath(saved));
    }
}
