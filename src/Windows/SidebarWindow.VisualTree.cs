using System.Windows;
using System.Windows.Media;

namespace weibianji.App.Windows;

public partial class SidebarWindow
{
    /// <summary>深度优先找容器内的第一个 T，例如待办卡片里的正文输入框。</summary>
    private static T? FindDescendant<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }

            if (FindDescendant<T>(child) is T nested)
            {
                return nested;
            }
        }

        return null;
    }
}
