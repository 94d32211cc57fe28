namespace weibianji.App.Sessions;

/// <summary>
/// 决定何时把一个认不出的标题自动登记为新会话：同一读法须连续出现几次，
/// 以免把切换过程中的半截标题或一次误读登记进去。
/// </summary>
public sealed class AutomaticSessionRegistration
{
    public const int RequiredPasses = 3;

    /// <summary>
    /// Case-insensitive, so "Team" and "team" are one reading and are registered once.
    /// </summary>
    private readonly HashSet<string> _registered = new(StringComparer.OrdinalIgnoreCase);
    private string _candidate = string.Empty;
    private int _count;

    /// <summary>报告一次识别结果；认出了已有会话或没读到标题时传 null，连续计数随之清零。</summary>
    /// <returns>此时应登记的标题；还不该登记时为 null。</returns>
    public string? Observe(string? unmatchedTitle)
    {
        // An already registered title also resets the run, so it is never returned twice.
        if (string.IsNullOrWhiteSpace(unmatchedTitle) || _registered.Contains(unmatchedTitle))
        {
            _candidate = string.Empty;
            _count = 0;
            return null;
        }

        if (string.Equals(unmatchedTitle, _candidate, StringComparison.OrdinalIgnoreCase))
        {
            _count++;
        }
        else
        {
            _candidate = unmatchedTitle;
            _count = 1;
        }

        // A, A, A returns A on the third call. A, A, B, A restarts the count at B.
        if (_count < RequiredPasses)
        {
            return null;
        }

        // This set lives only as long as the instance, until Clear.
        _registered.Add(unmatchedTitle);
        _candidate = string.Empty;
        _count = 0;
        return unmatchedTitle;
    }

    /// <summary>清空本地数据后登记过的会话都已删除，同样的标题须能再次登记。</summary>
    public void Clear()
    {
        _registered.Clear();
        _candidate = string.Empty;
        _count = 0;
    }
}
