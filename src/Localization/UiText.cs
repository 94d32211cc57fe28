using System.Globalization;

namespace weibianji.App.Localization;

/// <summary>界面文字表：按本地化 id 取中文文本；表里没有的 id 原样返回，缺字一眼可见。</summary>
public static class UiText
{
    private static readonly Dictionary<string, string> Table = new(StringComparer.Ordinal)
    {
        ["SidebarWindow_Text_024"] = "微边记",
        ["SidebarWindow_Text_004"] = "当前会话未绑定",
        ["SidebarWindow_Text_110"] = "清空本地数据",
        ["SidebarWindow_Content_058"] = "清空本地数据",
        ["SidebarWindow_ToolTip_059"] = "删除全部备忘、历史存档、会话绑定与图片附件",
        ["SidebarWindow_Content_060"] = "重置气泡位置",
        ["SidebarWindow_ToolTip_061"] = "把入口气泡放回默认位置",
        ["SidebarWindow_Header_020"] = "图片已删除。",
        ["AllMemosWindow_Text_005"] = "共 0 条备忘",
        ["SettingsWindow_Text_001"] = "快捷键",
        ["SettingsWindow_Text_002"] = "在任意程序中按下此组合键即可打开所有备忘。",
        ["SettingsWindow_Content_003"] = "录制",
        ["SettingsWindow_Text_004"] = "侧边栏外观",
        ["SettingsWindow_Text_005"] = "宽度",
        ["SettingsWindow_Text_006"] = "高度",
        ["SettingsWindow_Text_007"] = "间距",
        ["SettingsWindow_Text_008"] = "圆角",
        ["SettingsWindow_Text_009"] = "停靠位置",
        ["SettingsWindow_Content_010"] = "左侧",
        ["SettingsWindow_Content_011"] = "右侧",
        ["SettingsWindow_Text_012"] = "展开方式",
        ["SettingsWindow_Content_013"] = "始终展开",
        ["SettingsWindow_Content_014"] = "始终收起",
        ["SettingsWindow_Content_015"] = "有待办时展开",
        ["SettingsWindow_Text_016"] = "入口样式",
        ["SettingsWindow_Content_017"] = "气泡",
        ["SettingsWindow_Content_018"] = "边缘条",
        ["SettingsWindow_Text_019"] = "打开方式",
        ["SettingsWindow_Content_020"] = "悬停",
        ["SettingsWindow_Content_021"] = "单击",
        ["SettingsWindow_Content_022"] = "双击",
        ["SettingsWindow_Content_023"] = "跨会话关联提醒",
        ["SettingsWindow_Content_024"] = "编辑关联黑名单",
        ["SettingsWindow_Content_025"] = "取消",
        ["SettingsWindow_Content_026"] = "恢复默认",
        ["SettingsWindow_Content_027"] = "保存",
        ["Cs_d007630a7514"] = "已完成，已移入历史存档。",
        ["Cs_318b87edbc14"] = "已删除该备忘。",
        ["Cs_9f7c044c926d"] = "没有可存档的内容。",
        ["Cs_af9fdba177ab"] = "请选择要存档的内容。",
        ["Cs_c434a208681e"] = "已取消存档。",
        ["Cs_19616d359447"] = "图片已存档，文字仍保留在备忘中。",
        ["Cs_b2e90a1beafc"] = "已存档。",
        ["CsFmt_26a6bea514f6"] = "已保存（{0:HH:mm:ss}）",
        ["CsFmt_ae06f0c4b042"] = "已添加图片，本条共 {0} 张。",
    };

    public static string Get(string key) => Table.TryGetValue(key, out string? text) ? text : key;

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
