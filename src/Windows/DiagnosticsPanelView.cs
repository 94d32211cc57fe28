using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using weibianji.App.Docking;
using weibianji.App.Infrastructure;

namespace weibianji.App.Windows;

/// <summary>检测中心：程序设下的各项状态与最近的诊断日志，显示期间随日志变化刷新。</summary>
public sealed class DiagnosticsPanelView : UserControl
{
    private static readonly (string Key, string Label)[] Statuses =
    [
        ("foreground", "前台程序"),
        ("conversation", "当前会话"),
        ("ocr", "最近识别"),
        ("update", "更新"),
    ];

    private readonly TextBlock _statusText;
    private readonly TextBox _logBox;
    private bool _refreshQueued;

    public DiagnosticsPanelView(DockController controller)
    {
        _statusText = UiFactory.Text(string.Empty, 12, "#374151", null, true, new Thickness(0, 0, 0, 8));
        _logBox = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        StackPanel top = new();
        top.Children.Add(UiFactory.SectionTitle("检测中心"));
        top.Children.Add(_statusText);
        top.Children.Add(UiFactory.Row(
            UiFactory.Button("重新识别", (_, _) => controller.RecognizeNow(), "SecondaryButtonStyle"),
            UiFactory.Button("复制日志", OnCopyClick, "SecondaryButtonStyle"),
            UiFactory.Button("清空日志", (_, _) => WindowDiagnosticLogger.Instance.Clear(), "SecondaryButtonStyle")));

        DockPanel root = new();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_logBox);
        Content = root;

        IsVisibleChanged += (_, _) =>
        {
            WindowDiagnosticLogger.Instance.Changed -= OnLoggerChanged;
            if (IsVisible)
            {
                WindowDiagnosticLogger.Instance.Changed += OnLoggerChanged;
                Refresh();
            }
        };
    }

    public void Refresh()
    {
        _refreshQueued = false;
        WindowDiagnosticLogger logger = WindowDiagnosticLogger.Instance;
        _statusText.Text = string.Join(
            Environment.NewLine,
            Statuses.Select(s => $"{s.Label}：{logger.GetStatus(s.Key, "—")}"));
        _logBox.Text = string.Join(Environment.NewLine, logger.Snapshot());
        _logBox.ScrollToEnd();
    }

    private void OnLoggerChanged()
    {
        // 日志可能从任意线程、连续写很多行，合并成一次界面刷新。
        if (_refreshQueued)
        {
            return;
        }

        _refreshQueued = true;
        Dispatcher.BeginInvoke(Refresh);
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, WindowDiagnosticLogger.Instance.Snapshot()));
        }
        catch (COMException ex)
        {
            WindowDiagnosticLogger.Instance.Warn("复制日志失败（剪贴板被占用）：" + ex.Message);
        }
    }
}
