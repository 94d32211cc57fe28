namespace weibianji.App.Sessions;

/// <summary>一个会话应用的会话绑定与当前会话。</summary>
public interface ISessionBindingStore
{
    IReadOnlyList<SessionBinding> LoadAll();

    SessionBinding? Get(string id);

    SessionBinding? FindByDisplayName(string displayName);

    SessionBinding Create(string displayName);

    void AddAlias(string id, string alias);

    void SetFingerprint(string id, string fingerprint);

    /// <summary>上次的当前会话；没有时为空字符串。</summary>
    string GetCurrentSessionId();

    /// <summary>
    /// This replaces the previous current session; only one is kept.
    /// </summary>
    void SetCurrentSessionId(string id);
}
