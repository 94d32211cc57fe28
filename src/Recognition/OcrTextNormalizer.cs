using System.Text.RegularExpressions;

namespace weibianji.App.Recognition;

/// <summary>
/// OCR 会在相邻的中文字之间插入空格（“张 三”），这里把这些空格去掉，
/// 其余连续空白折成一个空格并去掉首尾空白，让同一名称每次读出来都一样。
/// </summary>
public static partial class OcrTextNormalizer
{
    /// <summary>CJK 标点、统一表意文字与全角字符之间的空白。</summary>
    [GeneratedRegex(@"(?<=[\u3000-\u303F\u4E00-\u9FFF\uFF00-\uFFEF])\s+(?=[\u3000-\u303F\u4E00-\u9FFF\uFF00-\uFFEF])")]
    private static partial Regex SpaceBetweenCjk();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpaceRun();

    public static string Normalize(string text)
    {
        // CJK spaces are removed before collapsing; otherwise one space would remain. "张  三 abc"
        // becomes "张三 abc".
        string joined = SpaceBetweenCjk().Replace(text, string.Empty);
        return WhiteSpaceRun().Replace(joined, " ").Trim();
    }
}
