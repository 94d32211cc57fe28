using System.Text.RegularExpressions;

namespace weibianji.App.Memos;

internal static partial class CurrentMemoTextOperations
{
    /// <summary>
    /// Matches a trailing number in a half- or full-width parenthesis with an optional closing
    /// mark, e.g. "名称 (12)" or "名称（3".
    /// </summary>
    [GeneratedRegex(@"[\(\（]\s*[0-9]+\s*[\)\）]?$")]
    internal static partial Regex ParenthesizedNumberRegex();
}
