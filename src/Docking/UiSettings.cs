using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace weibianji.App.Docking;

public enum DockSide
{
    Left,
    Right,
}

public enum SidebarExpansionCondition
{
    AlwaysExpanded,
    AlwaysCollapsed,
    AutoWhenPendingTodos,
}

public enum EntryMode
{
    Bubble,
    EdgeStrip,
}

public enum OpenTrigger
{
    Hover,
    Click,
    DoubleClick,
}

/// <summary>
/// 界面设置，存为数据目录中的 JSON 文件。设置面板用 with 生成草稿，保存前不影响正在生效的设置。
/// </summary>
public sealed record UiSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>侧边栏宽度在 340 的基础上的增减（WPF 单位）。</summary>
    public int SidebarWidthAdjustment { get; init; }

    /// <summary>侧边栏高度在微信窗口高度基础上的增减。</summary>
    public int SidebarHeightAdjustment { get; init; }

    /// <summary>侧边栏与微信窗口之间的间距，负值表示压在微信窗口上。</summary>
    public int GapAdjustment { get; init; }

    public int WindowCornerRadius { get; init; } = 12;

    public DockSide DockSide { get; init; } = DockSide.Right;

    public SidebarExpansionCondition ExpansionCondition { get; init; } = SidebarExpansionCondition.AutoWhenPendingTodos;

    public EntryMode EntryMode { get; init; } = EntryMode.Bubble;

    public OpenTrigger OpenTrigger { get; init; } = OpenTrigger.Click;

    public bool EnableCrossConversationAssociationAlerts { get; init; } = true;

    public string AllMemosShortcut { get; init; } = "Ctrl+Alt+M";

    /// <summary>气泡拖动后相对微信窗口左上角的位置；null 表示默认位置。</summary>
    public double? BubbleOffsetX { get; init; }

    public double? BubbleOffsetY { get; init; }

    /// <summary>文件不存在或读不懂时给出默认设置。</summary>
    public static UiSettings Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(path), JsonOptions) ?? new UiSettings()
                : new UiSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new UiSettings();
        }
    }

    public void Save(string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
