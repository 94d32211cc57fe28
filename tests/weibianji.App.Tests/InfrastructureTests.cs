using weibianji.App.Docking;
using weibianji.App.Infrastructure;
using weibianji.App.Localization;

namespace weibianji.App.Tests;

public sealed class InfrastructureTests
{
    [Theory]
    [InlineData("1.0.0", "1.0.0", 0)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("v1.2.3", "1.2.4-beta", -1)]
    public void Version_compare_is_numeric_by_part(string left, string right, int expected)
    {
        Assert.Equal(expected, AppVersionInfo.Compare(left, right));
    }

    [Fact]
    public void Logger_writes_a_daily_file_only_after_configure()
    {
        string folder = Path.Combine(Path.GetTempPath(), "weibianji-tests", Guid.NewGuid().ToString("N"));
        WindowDiagnosticLogger logger = new();

        logger.Info("配置之前");
        logger.Configure(folder);
        logger.Warn("配置之后");

        string file = Path.Combine(folder, $"diagnostic-{DateTime.Now:yyyyMMdd}.log");
        string text = File.ReadAllText(file);
        Assert.Contains("[WARN] 配置之后", text);
        Assert.DoesNotContain("配置之前", text);
        Assert.Equal(2, logger.Snapshot().Count);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Texts_format_with_their_arguments_and_summary_keeps_one_zero()
    {
        Assert.Equal("已添加图片，本条共 3 张。", UiText.Format("CsFmt_ae06f0c4b042", 3));
        Assert.Equal("共 12 条备忘", UiText.Get("AllMemosWindow_Text_005").Replace("0", "12"));
    }
}

public sealed class SettingsTests
{
    [Fact]
    public void Settings_round_trip_and_a_missing_or_unreadable_file_gives_the_defaults()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        Assert.Equal(new UiSettings(), UiSettings.Load(file));

        UiSettings changed = new() { DockSide = DockSide.Left, BubbleOffsetX = 12.5, AllMemosShortcut = "Ctrl+Shift+K" };
        changed.Save(file);
        Assert.Equal(changed, UiSettings.Load(file));

        File.WriteAllText(file, "{ not json");
        Assert.Equal(new UiSettings(), UiSettings.Load(file));
        File.Delete(file);
    }
}
