using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace weibianji.App.Windows;

/// <summary>在代码中搭界面时常用的控件，统一字号、颜色与按钮样式。</summary>
public static class UiFactory
{
    public static TextBlock SectionTitle(string text)
    {
        return Text(text, 13, "#111827", FontWeights.SemiBold, false, new Thickness(0, 12, 0, 6));
    }

    public static SolidColorBrush Brush(string hex)
    {
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        foreach (UIElement child in children)
        {
            row.Children.Add(child);
        }

        return row;
    }

    /// <param name="styleKey">App.xaml 中的按钮样式，如 PrimaryButtonStyle。</param>
    public static Button Button(string text, RoutedEventHandler onClick, string styleKey, Thickness? margin = null, string? toolTip = null)
    {
        Button button = new()
        {
            Content = text,
            Margin = margin ?? new Thickness(0, 0, 8, 0),
            ToolTip = toolTip,
            Style = Application.Current?.TryFindResource(styleKey) as Style,
        };
        button.Click += onClick;
        return button;
    }

    public static TextBlock Text(string text, double size, string colorHex, FontWeight? weight, bool wrap, Thickness? margin = null)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(colorHex),
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Margin = margin ?? new Thickness(0),
        };
    }

    public static RadioButton Radio(string text, string groupName, bool isChecked, Action onChecked)
    {
        RadioButton radio = new() { Content = text, GroupName = groupName, IsChecked = isChecked, FontSize = 12 };
        radio.Checked += (_, _) => onChecked();
        return radio;
    }
}
