using weibianji.App.Docking;
using weibianji.App.Sessions;

namespace weibianji.App.Tests;

public sealed class SessionTests : IDisposable
{
    private readonly TempData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void Binding_is_created_found_by_name_and_keeps_aliases_and_fingerprint()
    {
        ISessionBindingStore sessions = _data.Runtime().Sessions;

        // The name is passed with surrounding spaces, yet the lookup below uses the bare name and
        // still finds it.
        SessionBinding created = sessions.Create(" 项目群 ");
        sessions.AddAlias(created.Id, "项目詳");
        // The same alias is added twice, and the assertion below expects it stored once.
        sessions.AddAlias(created.Id, "项目詳");
        sessions.SetFingerprint(created.Id, "ff00");

        SessionBinding found = sessions.FindByDisplayName("项目群")!;
        Assert.Equal((created.Id, "ff00"), (found.Id, found.TitleFingerprint));
        Assert.Equal(["项目詳"], found.OcrAliases);
        // A store opened under another app's scope on the same database must not see this binding.
        Assert.Null(new SqliteSessionBindingStore(_data.Database, new OtherAdapter().Scope).Get(created.Id));
    }

    [Fact]
    public void Current_session_id_is_kept_per_app_and_read_by_a_new_runtime()
    {
        AppRuntime runtime = _data.Runtime();
        // A fresh runtime starts with no current binding, as an empty string rather than null.
        Assert.Equal(string.Empty, runtime.CurrentBindingId);
        SessionBinding binding = runtime.Sessions.Create("张三");

        runtime.Sessions.SetCurrentSessionId(binding.Id);

        // A new runtime over the same database reads the id, so it is persisted rather than held
        // in memory.
        Assert.Equal(binding.Id, _data.Runtime().CurrentBindingId);
        Assert.Equal(string.Empty, _data.Runtime(new OtherAdapter()).CurrentBindingId);
        Assert.Equal(binding.Id, _data.Runtime().ScopeKeyFor(binding));
    }

    [Fact]
    public void Manual_binding_is_protected_for_its_time_then_for_its_passes_only()
    {
        AppRuntime runtime = _data.Runtime();
        runtime.ProtectManualBinding(TimeSpan.FromMinutes(1), passes: 2);
        // Protection asked for while nothing is bound protects nothing.
        Assert.False(runtime.IsManualBindingProtected(DateTimeOffset.Now), "no binding, nothing to protect");

        runtime.CurrentBindingId = "bound";
        Assert.True(runtime.IsManualBindingProtected(DateTimeOffset.Now));
        // Two minutes on, the one-minute window has passed, so each check now uses up one of the
        // two passes. The third check fails.
        DateTimeOffset later = DateTimeOffset.Now.AddMinutes(2);
        Assert.True(runtime.IsManualBindingProtected(later));
        Assert.True(runtime.IsManualBindingProtected(later));
        Assert.False(runtime.IsManualBindingProtected(later));
    }

    [Fact]
    public void Selection_switches_only_to_another_known_app()
    {
        ConversationAppSelection selection = new([new WeChatAdapter(), new OtherAdapter()]);

        // WeChat is already current, so selecting it again reports no switch.
        Assert.False(selection.TrySelect("wechat"));
        Assert.False(selection.TrySelect("unknown"));
        // The app id matches regardless of case.
        Assert.True(selection.TrySelect("OTHER"));
        Assert.Equal("other", selection.Current.Scope.AppId);
        Assert.False(selection.Update(0));
    }

    [Fact]
    public void Registration_needs_the_same_read_on_consecutive_passes_and_registers_once_until_cleared()
    {
        AutomaticSessionRegistration registration = new();

        // A title registers on its third consecutive identical read. A different read or null
        // starts the count over, and after a title registers it stays silent.
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新鲜"));
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe(null));
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));
        Assert.Equal("新群", registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));

        // Once local data is cleared, the same title can be registered again.
        registration.Clear();
        Assert.Null(registration.Observe("新群"));
        Assert.Null(registration.Observe("新群"));
        Assert.Equal("新群", registration.Observe("新群"));
    }

    [Fact]
    public void WeChat_adapter_owns_both_process_names_and_clips_regions_to_the_window()
    {
        WeChatAdapter adapter = new();

        Assert.True(adapter.OwnsProcess("WeChat") && adapter.OwnsProcess("weixin"));
        Assert.False(adapter.OwnsProcess("QQ"));
        // In a 1000×700 window the title band lies inside the window, above its bottom edge. The
        // message area starts at or below that band.
        System.Drawing.Rectangle title = adapter.TitleRegion(new System.Drawing.Size(1000, 700), 1);
        Assert.True(title.Width > 0 && title.Right <= 1000 && title.Bottom < 700);
        Assert.True(adapter.MessageRegion(new System.Drawing.Size(1000, 700), 1).Top >= title.Bottom);
        // A 200-wide window yields an empty title region.
        Assert.True(adapter.TitleRegion(new System.Drawing.Size(200, 700), 1).IsEmpty);
    }
}
