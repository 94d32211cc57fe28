using System.IO;

namespace weibianji.App.Association;

/// <summary>
/// 关联提醒的黑名单：内置的常见聊天用语总是生效，用户的自定义词存在数据目录的文本文件里，一行一个。
/// 黑名单里的词不会构成关联，免得“好的”“收到”这类话把每条备忘都提醒一遍。
/// </summary>
public sealed class AssociationBlacklist
{
    public static readonly IReadOnlyList<string> BuiltInWords =
        ["好的", "收到", "谢谢", "哈哈", "嗯嗯", "可以", "没问题", "明白", "知道了", "辛苦了", "在吗", "ok"];

    private AssociationBlacklist(IReadOnlyList<string> customWords)
    {
        CustomWords = customWords;
    }

    public IReadOnlyList<string> CustomWords { get; }

    /// <summary>内置词与自定义词，长的在前，屏蔽时先整体去掉长词。</summary>
    public IEnumerable<string> Words =>
        BuiltInWords.Concat(CustomWords).OrderByDescending(w => w.Length);

    /// <summary>文件不存在时只有内置词。</summary>
    public static AssociationBlacklist Load(string path)
    {
        return new AssociationBlacklist(File.Exists(path) ? Clean(File.ReadAllLines(path)) : []);
    }

    public static AssociationBlacklist Save(string path, IEnumerable<string> customWords)
    {
        IReadOnlyList<string> words = Clean(customWords);
        File.WriteAllLines(path, words);
        return new AssociationBlacklist(words);
    }

    /// <summary>去掉首尾空白，丢弃空词与重复词（不区分大小写）。</summary>
    public static IReadOnlyList<string> Clean(IEnumerable<string> words)
    {
        return words
            .Select(w => w.Trim())
            .Where(w => w.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
