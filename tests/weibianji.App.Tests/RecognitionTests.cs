using weibianji.App.Association;
using weibianji.App.Recognition;
using weibianji.App.Sessions;

namespace weibianji.App.Tests;

public sealed class RecognitionTests
{
    private static SessionBinding Binding(string name, params string[] aliases) => new(name, name, aliases, string.Empty);

    [Theory]
    [InlineData("项目群(25)", "项目群")]
    [InlineData("项目群（12", "项目群")]
    [InlineData("群聊（工作）", "群聊")]
    [InlineData("张 三 abc  def", "张三 abc def")]
    [InlineData("1张三", "张三")]
    [InlineData("(abc)", "(abc)")]
    [InlineData("\n  标题行\n第二行", "标题行")]
    public void Clean_keeps_the_name_of_the_first_line(string ocr, string expected)
    {
        Assert.Equal(expected, OcrDisplayNameMatcher.Clean(ocr));
    }

    [Fact]
    public void Similarity_is_exact_contained_or_by_edit_distance()
    {
        Assert.Equal(1.0, OcrDisplayNameMatcher.Similarity("张 三", "张三"));
        Assert.Equal(0.9525, OcrDisplayNameMatcher.Similarity("abc", "ABCD"), 4);
        Assert.Equal(0.75, OcrDisplayNameMatcher.Similarity("abcd", "abce"), 4);
        Assert.Equal(0, OcrDisplayNameMatcher.Similarity("", "abc"));
    }

    [Fact]
    public void Match_is_reliable_only_above_tolerance_and_clear_of_the_runner_up()
    {
        SessionBinding project = Binding("项目群", "项目詳");
        SessionBinding family = Binding("家人群");

        OcrNameMatch byAlias = OcrDisplayNameMatcher.Match("项目詳(8)", [family, project], 0.8, 0.1);
        Assert.Same(project, byAlias.Best);
        Assert.True(byAlias.IsReliable);

        Assert.False(OcrDisplayNameMatcher.Match("完全不同", [project], 0.8, 0.1).IsReliable);
        OcrNameMatch tie = OcrDisplayNameMatcher.Match("项目", [Binding("项目A"), Binding("项目B")], 0.5, 0.1);
        Assert.Equal("项目A", tie.Best!.DisplayName);
        Assert.False(tie.IsReliable);
        Assert.Null(OcrDisplayNameMatcher.Match("  ", [project], 0.8, 0.1).Best);
    }

    [Fact]
    public void Fallback_title_takes_the_first_usable_text()
    {
        FakeOcr primary = new("a");
        FakeOcr fallback = new("b");
        FallbackOcrProbeService ocr = new(primary, fallback);

        primary.SetTitle("主引擎");
        Assert.Equal("主引擎", ocr.ProbeTitle(null!).Text);
        Assert.Equal(0, fallback.Calls);

        primary.SetTitle(" ");
        fallback.SetTitle("备用");
        Assert.Equal("备用", ocr.ProbeTitle(null!).Text);

        fallback.Title = OcrTitleResult.Failure("b", "坏了");
        Assert.Equal((true, " "), (ocr.ProbeTitle(null!).Ok, ocr.ProbeTitle(null!).Text));

        primary.Title = OcrTitleResult.Failure("a", "也坏了");
        Assert.Equal("坏了", ocr.ProbeTitle(null!).Error);
        Assert.Equal("a→b", ocr.Name);
    }

    [Fact]
    public void Fallback_chat_reports_the_primary_error_when_both_fail()
    {
        FakeOcr primary = new("a") { Chat = OcrChatResult.Failure("a", "主错误") };
        FakeOcr fallback = new("b");
        FallbackOcrProbeService ocr = new(primary, fallback);

        Assert.Equal("主错误", ocr.ProbeChat(null!).Error);
        fallback.SetChat("一行");
        Assert.Equal("一行", Assert.Single(ocr.ProbeChat(null!).Lines).Text);
    }

    [Fact]
    public void Chat_observer_returns_only_new_lines_until_reset()
    {
        FakeOcr ocr = new("fake");
        ChatMessageObserver observer = new(ocr);

        ocr.SetChat("你 好", "", "见 abc  def");
        Assert.Equal(["你好", "见 abc def"], observer.Observe(null!));

        ocr.SetChat("你好", "新消息");
        Assert.Equal(["新消息"], observer.Observe(null!));

        ocr.Chat = OcrChatResult.Failure("fake", "失败");
        Assert.Empty(observer.Observe(null!));

        observer.Reset();
        ocr.SetChat("你好");
        Assert.Equal(["你好"], observer.Observe(null!));
    }
}
