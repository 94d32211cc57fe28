using weibianji.App.Association;
using weibianji.App.Memos;

namespace weibianji.App.Tests;

public sealed class AssociationTests
{
    private static readonly AssociationBlacklist NoCustomWords = AssociationBlacklist.Load("no-such-file.txt");

    private static CurrentMemoOverviewItem Memo(string scope, string name, string content, long id = 1) =>
        new(scope, name, content, content, DateTimeOffset.MinValue, true, true, id, []);

    [Fact]
    public void A_shared_run_of_two_cjk_or_three_other_characters_makes_a_hit()
    {
        CurrentMemoOverviewItem invoice = Memo("a", "财务群", "周五前提交发票");
        CurrentMemoOverviewItem code = Memo("b", "开发群", "review PR");

        IReadOnlyList<AssociationHit> hits = AssociationMatcher.Match(["发票 开好了吗", "请 Review 一下"], [invoice, code], "current", NoCustomWords);

        Assert.Equal(["a", "b"], hits.Select(h => h.Memo.ScopeKey).Order());
        Assert.Empty(AssociationMatcher.Match(["发", "PR", "re"], [invoice, code], "current", NoCustomWords));
    }

    [Fact]
    public void Blacklisted_words_built_in_or_custom_make_no_hit()
    {
        CurrentMemoOverviewItem memo = Memo("a", "同事", "收到快递后告诉项目组");
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        AssociationBlacklist custom = AssociationBlacklist.Save(file, ["项目组"]);

        Assert.Empty(AssociationMatcher.Match(["收到"], [memo], "current", NoCustomWords));
        Assert.Single(AssociationMatcher.Match(["项目组开会"], [memo], "current", NoCustomWords));
        Assert.Empty(AssociationMatcher.Match(["项目组开会"], [memo], "current", custom));
        File.Delete(file);
    }

    [Fact]
    public void The_current_conversations_memos_are_left_out()
    {
        CurrentMemoOverviewItem memo = Memo("current", "自己", "周报");

        Assert.Empty(AssociationMatcher.Match(["周报写了吗"], [memo], "current", NoCustomWords));
    }

    [Fact]
    public void Hits_are_one_per_memo_strongest_first_and_a_few_at_most()
    {
        CurrentMemoOverviewItem named = Memo("a", "张三(3)", "借书", 1);
        CurrentMemoOverviewItem longRun = Memo("b", "李四", "报销单据", 2);
        CurrentMemoOverviewItem shortRun = Memo("c", "王五", "报销单据和出差申请", 3);
        CurrentMemoOverviewItem extra = Memo("d", "赵六", "出差申请表格", 4);

        IReadOnlyList<AssociationHit> hits = AssociationMatcher.Match(
            ["报销单据交了", "出差申请", "张三说的"], [shortRun, extra, longRun, named], "current", NoCustomWords);

        Assert.Equal(AssociationMatcher.MaxHits, hits.Count);
        Assert.Equal((AssociationLevel.Strong, "a"), (hits[0].Level, hits[0].Memo.ScopeKey));
        Assert.Equal(["b", "d"], hits.Skip(1).Select(h => h.Memo.ScopeKey));
        Assert.Equal(1.0, hits[1].Score);
    }

    [Fact]
    public void A_line_naming_a_conversation_with_punctuation_in_its_name_gives_a_strong_hit()
    {
        CurrentMemoOverviewItem memo = Memo("a", "A组-财务", "报销");

        AssociationHit hit = Assert.Single(AssociationMatcher.Match(["明天问 A组-财务 的人"], [memo], "current", NoCustomWords));

        Assert.Equal(AssociationLevel.Strong, hit.Level);
    }

    [Fact]
    public void Custom_words_are_saved_trimmed_without_blanks_or_repeats_and_loaded_back()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

        AssociationBlacklist.Save(file, [" 周报 ", "", "OK2", "ok2", "周报"]);

        Assert.Equal(["周报", "OK2"], AssociationBlacklist.Load(file).CustomWords);
        File.Delete(file);
    }
}
