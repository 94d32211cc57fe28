/*
 * Tracks which adapter in a fixed, non-empty list is current, starting with the first one. Update
 * switches by the foreground window's process name; TrySelect switches by app id, ignoring case.
 * Both return true only when the current adapter actually changes, and false when there is no
 * window, no match, or the match is already current.
 */
namespace weibianji.App.Docking;

public sealed class ConversationAppSelection
{
    private readonly IReadOnlyList<IConversationAppAdapter> _adapters;

    public ConversationAppSelection(IReadOnlyList<IConversationAppAdapter> adapters)
    {
        if (adapters is null || adapters.Count == 0) throw new ArgumentException("至少需要一个会话应用适配器。", nameof(adapters));
        _adapters = adapters; Current = adapters[0];
    }
    public IConversationAppAdapter Current { get; private set; }
    public IReadOnlyList<IConversationAppAdapter> Adapters => _adapters;
    public bool Update(nint foregroundWindow)
    {
        if (foregroundWindow == 0) return false;
        var raw = NativeWindowEnumeration.Describe(foregroundWindow); if (raw is null) return false;
        // The first match wins, so adapter order decides which adapter is used when several claim
        // the same process name.
        var matched = _adapters.FirstOrDefault(a => a.OwnsProcess(raw.ProcessName));
        if (matched is null || ReferenceEquals(matched, Current)) return false;
        Current = matched; return true;
    }
    public bool TrySelect(string appId)
    {
        var matched = _adapters.FirstOrDefault(a => string.Equals(a.Scope.AppId, appId, StringComparison.OrdinalIgnoreCase));
        if (matched is null || ReferenceEquals(matched, Current)) return false;
        Current = matched; return true;
    }
}
