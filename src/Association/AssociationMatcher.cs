using weibianji.App.Memos;
using weibianji.App.Recognition;

namespace weibianji.App.Association;

/// <summary>关联的强弱：聊天行直接提到备忘所属会话的名称时为 <see cref="Strong"/>。</summary>
public enum AssociationLevel
{
    Related,
    Strong,
}

/// <summary>一条关联：当前聊天中新出现的话与另一会话的某条备忘相关。</summary>
public sealed record AssociationHit(CurrentMemoOverviewItem Memo, AssociationLevel Level, double Score);

/// <summary>
/// 把当前会话新出现的聊天行与其他会话的备忘比对。中文没有分词，所以用最朴素的规则：
/// 聊天行与备忘正文或其会话名称共有一段连续文字——至少两个汉字，或至少三个其他字母数字——
/// 且这段文字不是黑名单词，就算相关。
/// </summary>
public static class AssociationMatcher
{
    public const int MaxHits = 3;

    // 折叠时，非字母数字的字符换成分隔符；聊天行与备忘用不同的分隔符，两者的分隔符永远不会“共有”。
    private const char LineSeparator = '\u0001';
    private const char MemoSeparator = '\u0002';

    /// <param name="memos">本应用的全部活动备忘；当前会话自己的备忘不参与比对。</param>
    /// <returns>每条备忘至多一条关联，强的、分高的在前，至多 <see cref="MaxHits"/> 条。</returns>
    public static IReadOnlyList<AssociationHit> Match(
        IReadOnlyList<string> lines,
        IReadOnlyList<CurrentMemoOverviewItem> memos,
        string currentScopeKey,
        AssociationBlacklist blacklist)
    {
        List<string> folded = lines
            .Select(line => Mask(Fold(line, LineSeparator), blacklist))
            .Where(line => line.Any(char.IsLetterOrDigit))
            .ToList();
        List<AssociationHit> hits = [];
        foreach (CurrentMemoOverviewItem memo in memos.Where(m => m.ScopeKey != currentScopeKey))
        {
            string content = Fold(memo.Content, MemoSeparator);
            // 名称用识别标题时的清洗规则，去掉群人数等后缀；未绑定的范围没有可提及的名称。
            string cleanedName = memo.IsBound ? OcrDisplayNameMatcher.Clean(memo.ObjectName) : string.Empty;
            string name = Fold(cleanedName, MemoSeparator);
            // 判断是否提到名称时，名称与聊天行用同一分隔符折叠，含空格、标点的名称才对得上。
            string mentioned = Fold(cleanedName, LineSeparator).Trim(LineSeparator);
            AssociationHit? best = null;
            foreach (string line in folded)
            {
                double score = Math.Max(Ratio(SharedRun(line, content), content), Ratio(SharedRun(line, name), name));
                if (score == 0)
                {
                    continue;
                }

                AssociationLevel level = mentioned.Length > 0 && line.Contains(mentioned, StringComparison.Ordinal)
                    ? AssociationLevel.Strong
                    : AssociationLevel.Related;
                AssociationHit hit = new(memo, level, Math.Round(score, 2));
                if (best is null || Rank(hit) > Rank(best))
                {
                    best = hit;
                }
            }

            if (best is not null)
            {
                hits.Add(best);
            }
        }

        return hits.OrderByDescending(Rank).Take(MaxHits).ToList();
    }

    private static double Rank(AssociationHit hit) => (int)hit.Level + hit.Score;

    private static double Ratio(int run, string text) => run == 0 ? 0 : Math.Min(1.0, (double)run / text.Length);

    private static string Fold(string text, char separator)
    {
        return new string(OcrTextNormalizer.Normalize(text).ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : separator)
            .ToArray());
    }

    private static string Mask(string line, AssociationBlacklist blacklist)
    {
        foreach (string word in blacklist.Words)
        {
            line = line.Replace(Fold(word, LineSeparator), LineSeparator.ToString(), StringComparison.Ordinal);
        }

        return line;
    }

    /// <summary>两段文字共有的、够长的最长一段的长度；没有时为 0。</summary>
    private static int SharedRun(string line, string text)
    {
        int best = 0;
        int[] previousLength = new int[text.Length + 1];
        int[] previousCjk = new int[text.Length + 1];
        int[] length = new int[text.Length + 1];
        int[] cjk = new int[text.Length + 1];
        foreach (char c in line)
        {
            for (int j = 1; j <= text.Length; j++)
            {
                bool same = c == text[j - 1];
                length[j] = same ? previousLength[j - 1] + 1 : 0;
                cjk[j] = same ? previousCjk[j - 1] + (IsCjk(c) ? 1 : 0) : 0;
                if (length[j] > best && (cjk[j] >= 2 || length[j] >= 3))
                {
                    best = length[j];
                }
            }

            (previousLength, length) = (length, previousLength);
            (previousCjk, cjk) = (cjk, previousCjk);
        }

        return best;
    }

    private static bool IsCjk(char c) => c is >= '\u4E00' and <= '\u9FFF';
}
