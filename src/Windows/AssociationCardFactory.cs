using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using weibianji.App.Association;

namespace weibianji.App.Windows;

/// <summary>侧边栏“相关备忘”中的一张卡片：会话名、摘要与关联强弱，点击打开那条备忘。</summary>
public static class AssociationCardFactory
{
    public static UIElement Create(AssociationHit hit, Action<AssociationHit> open)
    {
        // Only Strong shows "mentioned this session"; every other level shows "related content".
        string level = hit.Level == AssociationLevel.Strong ? "提到了该会话" : "内容相关";
        StackPanel stack = new();
        stack.Children.Add(UiFactory.Row(
            UiFactory.Text(hit.Memo.ObjectName, 12, "#92400E", FontWeights.SemiBold, false),
            UiFactory.Text(level, 11, "#B45309", null, false, new Thickness(8, 0, 0, 0))));
        stack.Children.Add(UiFactory.Text(hit.Memo.Summary, 12, "#374151", null, true));

        Border card = new()
        {
            Background = UiFactory.Brush("#FFFFFF"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 0, 4),
            Cursor = Cursors.Hand,
            ToolTip = "查看这条备忘",
            Child = stack,
        };
        card.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it bubbling, so a containing element does not also
            // react to a card click.
            e.Handled = true;
            open(hit);
        };
        return card;
    }
}
