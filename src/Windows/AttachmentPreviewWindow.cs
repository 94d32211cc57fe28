using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace weibianji.App.Windows;

/// <summary>图片预览：按屏幕大小缩放显示，可在此删除这张图片。</summary>
public sealed class AttachmentPreviewWindow : Window
{
    public AttachmentPreviewWindow(string path, Action onDelete)
    {
        Title = "图片预览";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // 整张读入内存后就不再占用文件，删除时文件才删得掉。
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();

        Image image = new()
        {
            Source = bitmap,
            Stretch = System.Windows.Media.Stretch.Uniform,
            MaxWidth = SystemParameters.WorkArea.Width * 0.8,
            MaxHeight = SystemParameters.WorkArea.Height * 0.8,
        };
        StackPanel buttons = UiFactory.Row(
            UiFactory.Button("删除图片", (_, _) =>
            {
                onDelete();
                Close();
            }, "SecondaryButtonStyle"),
            UiFactory.Button("关闭", (_, _) => Close(), "PrimaryButtonStyle", new Thickness(0)));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 8, 0, 0);

        StackPanel root = new() { Margin = new Thickness(12) };
        root.Children.Add(image);
        root.Children.Add(buttons);
        Content = root;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }
}
