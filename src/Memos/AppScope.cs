namespace weibianji.App.Memos;

/// <summary>一个会话应用的数据范围：它的备忘、存档与会话绑定都按 AppId 隔离。</summary>
public sealed record AppScope(string AppId, string DisplayName)
{
    /// <summary>多应用之前的数据都属于微信，迁移时归入它的范围。</summary>
    public static AppScope Default { get; } = new("wechat", "微信");

    /// <summary>尚未绑定到任何会话时，备忘记在这个范围键下。</summary>
    public string UnboundScopeKey => AppId + ":unbound";
}
