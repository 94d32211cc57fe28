using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using weibianji.App.Docking;

namespace weibianji.App.Windows;

/// <summary>
/// 侧边栏收起时的入口：一个可拖动的圆形气泡，或贴着停靠边的一条细边；
/// 按设置的方式（悬停、单击、双击）打开侧边栏。
/// </summary>
public sealed class EntryWindow : Window
{
    private const double BubbleSize = 40;
    private const double DefaultBubbleTop = 80;
    private const double StripWidth = 6;

    private readonly Border _shape;
    private readonly TextBlock _label;
    private EntryMode _mode;
    private OpenTrigger _trigger;
    private bool _dragging;

    public EntryWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        _label = new TextBlock
        {
            Text = "记",
            FontSize = 16,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _shape = new Border
        {
            Background = UiFactory.Brush("#2563EB"),
            Cursor = Cursors.Hand,
            ToolTip = "微边记：打开侧边栏",
            Child = _label,
        };
        Content = _shape;
        MouseEnter += (_, _) => Open(OpenTrigger.Hover);
        MouseLeftButtonDown += OnMouseDown;
    }

    public event Action? OpenRequested;

    /// <summary>气泡被拖到新位置；参数是它左上角的屏幕位置（WPF 单位）。</summary>
    public event Action<Point>? BubbleMoved;

    /// <summary>按设置摆在会话应用窗口（WPF 单位）旁：气泡在保存的偏移处，边条贴着停靠边。</summary>
    public void Place(Rect app, UiSettings settings)
    {
        _mode = settings.EntryMode;
        _trigger = settings.OpenTrigger;
        if (_dragging)
        {
            return;
        }

        if (_mode == EntryMode.Bubble)
        {
            Width = Height = BubbleSize;
            _shape.CornerRadius = new CornerRadius(BubbleSize / 2);
            _label.Visibility = Visibility.Visible;
            double defaultX = settings.DockSide == DockSide.Left ? -BubbleSize / 2 : app.Width - BubbleSize / 2;
            Left = app.Left + (settings.BubbleOffsetX ?? defaultX);
            Top = app.Top + (settings.BubbleOffsetY ?? DefaultBubbleTop);
        }
        else
        {
            Width = StripWidth;
            Height = app.Height;
            _shape.CornerRadius = new CornerRadius(StripWidth / 2);
            _label.Visibility = Visibility.Collapsed;
            Left = settings.DockSide == DockSide.Left ? app.Left - StripWidth : app.Right;
            Top = app.Top;
        }
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            Open(OpenTrigger.DoubleClick);
            return;
        }

        if (_mode == EntryMode.Bubble)
        {
            // DragMove 直到松开鼠标才返回；挪动过就是拖动，没挪动才算一次单击。
            Point before = new(Left, Top);
            _dragging = true;
            try
            {
                DragMove();
            }
            finally
            {
                _dragging = false;
            }

            if (Math.Abs(Left - before.X) + Math.Abs(Top - before.Y) > 3)
            {
                BubbleMoved?.Invoke(new Point(Left, Top));
                return;
            }
        }

        Open(OpenTrigger.Click);
    }

    private void Open(OpenTrigger trigger)
    {
        if (trigger == _trigger)
        {
            OpenRequested?.Invoke();
        }
    }
}
