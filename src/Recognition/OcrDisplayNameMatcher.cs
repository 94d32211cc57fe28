/*
 * Fuzzy-matches an OCR'd title or chat line against registered session names and aliases. Clean
 * reduces raw text to its first line, then strips a member-count suffix, trailing bracketed extras
 * and a stray leading digit. ScoreBinding takes the best Similarity over a binding's display name
 * and aliases, where Similarity blends normalized Levenshtein distance with a bonus for substring
 * containment. Match scans every binding, keeps the top two scores, and marks the result reliable
 * only when the best score clears the tolerance and leads the runner-up by the separation
 * threshold.
 */
using System.Text.RegularExpressions;
using weibianji.App.Sessions;

namespace weibianji.App.Recognition;

/// <summary>
/// 一次匹配的结构化结果。
/// <para>
/// 为什么不是直接返回 <see cref="SessionBinding"/>：上层需要知道「这次匹配是不是够可信」
/// 来决定要不要切会话——单纯的「最佳候选是谁」可能把短噪声当成最佳候选而误切会话。
/// </para>
/// </summary>
/// <param name="CleanedText">清洗后用于打分的文本（标题/聊天行取首个可读片段的结果）。</param>
/// <param name="Best">得分最高的绑定；cleaned 为空或没有任何绑定时为 null。</param>
/// <param name="BestScore">最佳得分；没有任何绑定时为 0。</param>
/// <param name="Second">得分次之的绑定，用于度量「领先优势」。</param>
/// <param name="SecondScore">次优得分。</param>
/// <param name="IsReliable">综合判断这次匹配够不够可信——含分数阈值、领先优势两重约束。</param>
public sealed record OcrNameMatch(
    string CleanedText,
    SessionBinding? Best,
    double BestScore,
    SessionBinding? Second,
    double SecondScore,
    bool IsReliable)
{
    /// <summary>不含任何候选、不可信的空匹配结果。</summary>
    public static OcrNameMatch Empty(string cleaned = "")
        => new(cleaned, null, 0, null, 0, false);

    /// <summary>与次优候选的得分差，领先越大越能区分真正的目标会话。</summary>
    public double Gap => BestScore - SecondScore;
}

/// <summary>
/// 将 OCR 文本与已登记的会话名称进行模糊匹配。
/// </summary>
public static partial class OcrDisplayNameMatcher
{
    /// <summary>
    /// Matches a half- or full-width opening parenthesis, digits and an optional closing
    /// parenthesis at the end of the text. For example, "家人群(12)" and a cut-off "家人群（12" both
    /// become "家人群".
    /// </summary>
    [GeneratedRegex(@"[\(\（]\s*[0-9]+\s*[\)\）]?$")]
    private static partial Regex GroupCountSuffix();

    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Takes the first non-empty trimmed line. Since the text is known not to be blank, the
        // fallback to the whole text is only a guard.
        string firstLine = text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(l => l.Length > 0) ?? text;

        string normalized = OcrTextNormalizer.Normalize(firstLine).Trim();

        normalized = GroupCountSuffix().Replace(normalized, string.Empty).Trim();

        // 去掉名称后面括号起的附加内容（全角括号与半角括号）。
        int fullWidthParen = normalized.IndexOf('（');
        // The index must be greater than zero so that a name starting with a parenthesis is not
        // cut to nothing.
        if (fullWidthParen > 0)
        {
            normalized = normalized[..fullWidthParen].TrimEnd();
        }

        int halfWidthParen = normalized.IndexOf('(');
        if (halfWidthParen > 0)
        {
            normalized = normalized[..halfWidthParen].TrimEnd();
        }

        // Drops one leading digit when a CJK unified ideograph follows it, so "1张三" becomes "张三".
        // Only a single digit is removed.
        if (normalized.Length >= 2 && char.IsDigit(normalized[0]) && normalized[1] is >= '\u4E00' and <= '\u9FFF')
        {
            normalized = normalized[1..].TrimStart();
        }
        return normalized;
    }

    public static double Similarity(string? left, string? right)
    {
        string normalizedLeft = Normalize(left);
        string normalizedRight = Normalize(right);

        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0)
        {
            return 0;
        }

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return 1.0;
        }

        string shorter = normalizedLeft.Length <= normalizedRight.Length ? normalizedLeft : normalizedRight;
        string longer = normalizedLeft.Length <= normalizedRight.Length ? normalizedRight : normalizedLeft;

        // Levenshtein distance scaled by the longer length. For example, "abcd" against "abce" has
        // distance 1 over length 4, which gives 0.75.
        double distScore = 1.0 - (double)LevenshteinDistance(normalizedLeft, normalizedRight) / Math.Max(normalizedLeft.Length, normalizedRight.Length);

        // A containment bonus applies when the shorter string has at least 2 characters and is at
        // least half the length of the longer one. For example, "张三" inside "张三丰" gives ratio
        // 0.667 and a score of 0.947, instead of 0.667 from the distance. Equal-length containment
        // would already have returned 1.0, so this bonus always stays below 0.97.
        if (shorter.Length >= 2 && longer.Contains(shorter, StringComparison.OrdinalIgnoreCase))
        {
            double ratio = (double)shorter.Length / longer.Length;
            if (ratio >= 0.5)
            {
                return Math.Max(distScore, 0.9 + 0.07 * ratio);
            }
        }

        return distScore;
    }

    /// <summary>在所有绑定中找得分最高者，附带是否足够可信的判断。</summary>
    /// <param name="ocrText">OCR 识别出的原样文本。</param>
    /// <param name="bindings">待匹配的绑定集合。</param>
    /// <param name="tolerance">最低可接受分数。</param>
    /// <param name="separationThreshold">第一名须比第二名高出该分数差，才算真正区分得开。</param>
    public static OcrNameMatch Match(
        string ocrText,
        IReadOnlyList<SessionBinding> bindings,
        double tolerance,
        double separationThreshold)
    {
        string cleaned = Clean(ocrText);
        if (cleaned.Length == 0 || bindings.Count == 0)
        {
            return OcrNameMatch.Empty(cleaned);
        }

        SessionBinding? best = null;
        SessionBinding? second = null;
        // Scores start at 0, so a binding scoring 0 never becomes best or second. If every binding
        // scores 0, Best stays null and the match is unreliable.
        double bestScore = 0;
        double secondScore = 0;

        foreach (SessionBinding binding in bindings)
        {
            double score = ScoreBinding(cleaned, binding);
            // The comparison is strict, so a score tying the current best falls through to second.
            // The resulting gap of 0 then fails any positive separation threshold.
            if (score > bestScore)
            {
                second = best;
                secondScore = bestScore;
                best = binding;
                bestScore = score;
            }
            else if (score > secondScore)
            {
                second = binding;
                secondScore = score;
            }
        }

        // Example: with tolerance 0.8 and separation 0.1, a best score of 0.95 against a second of
        // 0.9 leaves a gap of 0.05, so the match is unreliable.
        bool reliable = best is not null && bestScore >= tolerance
            && bestScore - secondScore >= separationThreshold;
        return new OcrNameMatch(cleaned, best, bestScore, second, secondScore, reliable);
    }

    public static double ScoreBinding(string cleanedText, SessionBinding binding)
    {
        double best = Similarity(cleanedText, binding.DisplayName);
        foreach (string alias in binding.OcrAliases)
        {
            best = Math.Max(best, Similarity(cleanedText, alias));
        }
        return best;
    }

    /// <summary>
    /// Uses a two-row dynamic programme that compares characters case-insensitively after invariant
    /// lowering. The rows are swapped after each character of a, so the final distance ends up in
    /// previous[b.Length], and memory grows only with the length of b.
    /// </summary>
    public static int LevenshteinDistance(string a, string b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }

        if (b.Length == 0)
        {
            return a.Length;
        }

        int[] previous = new int[b.Length + 1];
        int[] current = new int[b.Length + 1];

        for (int j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }

        return previous[b.Length];
    }

    /// <summary>去掉文本中的所有空白字符。</summary>
    private static string Normalize(string? text)
    {
        // Removes whitespace anywhere in the text, so "张 三" and "张三" compare as equal.
        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }
}
