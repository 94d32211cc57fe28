/*
 * Holds the changeable per-application state that goes with one conversation-app adapter. The
 * constructor opens the memo, overview and session-binding stores on one shared database, each
 * limited to the adapter's scope, and takes the starting binding id from the session store. The
 * remaining properties hold OCR regions, the last title data seen, and unbind evidence. A
 * manual-binding protection window is set by ProtectManualBinding and used up by
 * IsManualBindingProtected, so a binding stays protected for a span of time and then for a few
 * more checks.
 */
using weibianji.App.Association;
using weibianji.App.Memos;
using weibianji.App.Sessions;
using weibianji.App.Recognition;

namespace weibianji.App.Docking;

/// <summary>单个可附着应用的可变运行态；适配器不可变，运行态按当前适配器切换。</summary>
public sealed class AppRuntime
{
    public AppRuntime(
        IConversationAppAdapter adapter,
        SqliteDatabase database,
        MemoOperationLogger logger,
        IOcrProbeService ocr)
    {
        Adapter = adapter;
        Memos = new SqliteCurrentMemoStore(database, adapter.Scope, logger);
        Overview = new SqliteCurrentMemoOverviewStore(database, adapter.Scope);
        Sessions = new SqliteSessionBindingStore(database, adapter.Scope);
        ChatObserver = new ChatMessageObserver(ocr);
        // Read only once, here; later changes in the session store do not reach CurrentBindingId
        // unless the caller assigns it.
        CurrentBindingId = Sessions.GetCurrentSessionId();
    }

    public IConversationAppAdapter Adapter { get; }
    public AppScope Scope => Adapter.Scope;
    public ICurrentMemoStore Memos { get; }
    public ICurrentMemoOverviewStore Overview { get; }
    public ISessionBindingStore Sessions { get; }
    public ChatMessageObserver ChatObserver { get; }
    public AutomaticSessionRegistration Registration { get; } = new();
    public string CurrentBindingId { get; set; }
    public System.Drawing.Rectangle? TitleRegion { get; set; }
    public System.Drawing.Rectangle? MessageRegion { get; set; }
    public System.Drawing.Size TitleRegionWindowSize { get; set; }
    public double TitleRegionScale { get; set; }
    public string LastOcrText { get; set; } = string.Empty;
    public string LastTitleFingerprint { get; set; } = string.Empty;
    public string LastTitleWatchSignature { get; set; }
    public int UnbindEvidenceCount { get; set; }
    public DateTimeOffset ManualBindingProtectUntil { get; set; } = DateTimeOffset.MinValue;
    public int ManualBindingProtectPassesRemaining { get; set; }

    /// <summary>
    /// Protection lasts until now plus duration and then for a number of further checks. passes is
    /// clamped to at least 1, so passes 0 still grants one extra check. The unbind evidence counter
    /// is reset to zero.
    /// </summary>
    public void ProtectManualBinding(TimeSpan duration, int passes = 3)
    {
        ManualBindingProtectUntil = DateTimeOffset.Now.Add(duration);
        ManualBindingProtectPassesRemaining = Math.Max(1, passes);
        UnbindEvidenceCount = 0;
    }

    /// <summary>
    /// This is not a pure query: after the time window has passed, each true result that comes from
    /// the pass counter uses up one pass. Example: after ProtectManualBinding(5 s, 3), checks made
    /// after the 5 s return true, true, true, then false. With no current binding it returns false
    /// and uses no pass.
    /// </summary>
    public bool IsManualBindingProtected(DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(CurrentBindingId))
            return false;
        if (now <= ManualBindingProtectUntil)
            return true;
        if (ManualBindingProtectPassesRemaining > 0)
        {
            ManualBindingProtectPassesRemaining--;
            return true;
        }

        return false;
    }

    public string ScopeKeyFor(SessionBinding? binding)
    {
        // A null binding maps to the scope's unbound key, so all unbound data in one app scope
        // shares a single key.
        return binding?.Id ?? Scope.UnboundScopeKey;
    }
}
