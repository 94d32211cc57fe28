using System.Windows;
using System.Windows.Controls;
using weibianji.App.Association;

namespace weibianji.App.Windows;

/// <summary>编辑关联提醒的自定义黑名单，一行一个词。</summary>
public sealed class AssociationBlacklistEditor : Window
{
    private readonly TextBox _wordsBox;

    private AssociationBlacklistEditor(IReadOnlyList<string> words)
    {
        Title = "关联提醒黑名单";
        Width = 320;
        Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Existing words are shown one per line.
        _wordsBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = string.Join(Environment.NewLine, words),
        };
        // Setting DialogResult closes the dialog. Cancel gives false, so Edit returns null.
        StackPanel buttons = UiFactory.Row(
            UiFactory.Button("取消", (_, _) => DialogResult = false, "SecondaryButtonStyle"),
            UiFactory.Button("保存", (_, _) => DialogResult = true, "PrimaryButtonStyle", new Thickness(0)));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 8, 0, 0);
        TextBlock hint = UiFactory.Text(
            "每行一个词，这些词本身不会引起关联提醒，聊天里的其他文字照常比对。“好的”“收到”等常用语已内置。",
            12, "#6B7280", null, true, new Thickness(0, 0, 0, 8));

        DockPanel root = new() { Margin = new Thickness(12) };
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(hint);
        root.Children.Add(buttons);
        // DockPanel fills the remaining space with its last child, so the text box must be added
        // after hint and buttons.
        root.Children.Add(_wordsBox);
        Content = root;
    }

    /// <returns>保存时为去空白、去空行、去重后的词；取消或关闭时为 null。</returns>
    public static IReadOnlyList<string>? Edit(Window? owner, IReadOnlyList<string> words)
    {
        AssociationBlacklistEditor editor = new(words) { Owner = owner };
        // ShowDialog gives false or null when the window is closed without saving. Splitting on
        // '\n' alone leaves the '\r' of each NewLine at line ends for Clean to handle.
        return editor.ShowDialog() == true ? AssociationBlacklist.Clean(editor._wordsBox.Text.Split('\n')) : null;
    }
}
