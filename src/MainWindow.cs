using System.ComponentModel;
using System.Windows;
using weibianji.App.Docking;
using weibianji.App.Infrastructure;

namespace weibianji.App;

/// <summary>运行状态窗口：关闭时只隐藏，真正退出由托盘菜单触发。</summary>
public partial class MainWindow : Window
{
    private readonly DockController _controller;

    public MainWindow(DockController controller)
    {
        _controller = controller;
        InitializeComponent();
        Title = $"微边记 {AppVersionInfo.DisplayVersion}";
        RunningTitleText.Text = $"微边记正在运行 ({AppVersionInfo.DisplayVersion})";
    }

    public bool AllowClose { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing only hides the window unless the App exit path has set AllowClose. This keeps
        // the process and tray alive.
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    public void ShowAndActivate()
    {
        // A hidden window is shown first, then a minimized one is restored, and Activate comes
        // last so the window ends up in front.
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void OnExpandClick(object sender, RoutedEventArgs e)
    {
        _controller.ExpandSidebar();
        // The status window steps aside once the sidebar is expanded.
        Hide();
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        HintText.Text = $"正在检查更新（当前 {AppVersionInfo.DisplayVersion}）...";
        UpdateCheckResult result = await _controller.CheckForUpdatesAsync(true);
        HintText.Text = result.Message;
    }

    private void OnHideClick(object sender, RoutedEventArgs e)
    {
        Hide();
    }
}
