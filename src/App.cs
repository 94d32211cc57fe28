using System.Drawing;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Threading;
using weibianji.App.Docking;
using weibianji.App.Infrastructure;
using weibianji.App.Localization;
using weibianji.App.Memos;
using weibianji.App.Windows;
using WinForms = System.Windows.Forms;

namespace weibianji.App;

/// <summary>
/// 微边记应用入口：负责单实例、启动顺序、托盘与全局异常分发。
/// 设计目标是让用户侧看起来是“一个程序”，内部再把各职责拆开。
/// </summary>
public partial class App : Application
{
    private SingleInstanceManager? _singleInstance;
    private DockController? _controller;
    private MainWindow? _mainWindow;
    private WinForms.NotifyIcon? _trayIcon;
    private bool _shuttingDown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Handlers are attached before anything else so that failures during the single-instance
        // check and startup are also logged.
        RegisterExceptionHandlers();

        // The callback is posted to the UI dispatcher, so the existing instance can be woken from
        // any thread.
        _singleInstance = new SingleInstanceManager(() => Dispatcher.BeginInvoke(ShowMainWindow));
        // A second copy only wakes the first one and exits. It never opens the data directory or
        // the database.
        if (!_singleInstance.IsFirstInstance)
        {
            _singleInstance.SignalExistingInstance();
            // ShutdownNow also sets _shuttingDown, so later exit requests are ignored.
            ShutdownNow();
            return;
        }

        try
        {
            StartServices();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            WindowDiagnosticLogger.Instance.Error("启动失败", exception);
            MessageBox.Show(
                $"微边记启动失败：{exception.Message}",
                UiText.Get("SidebarWindow_Text_024"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            ShutdownNow();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DisposeTray();
        _controller?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void StartServices()
    {
        // 先确保数据目录存在，并把诊断日志落到该目录。
        LocalDataDirectoryService dataService = new(null);
        // The directory must exist before the logger is pointed at its logs folder.
        dataService.EnsureCreated();
        WindowDiagnosticLogger.Instance.Configure(dataService.LogsDirectory);
        WindowDiagnosticLogger.Instance.Info(
            $"微边记 v{SidebarWindow.AppVersion} 启动");

        SqliteDatabase database = new(dataService.DatabasePath);
        database.Initialize();
        // Migration runs after the schema is initialized and before any service reads the
        // database.
        AppScopeMigrator.Migrate(database);

        _controller = new DockController(dataService, database);
        // Subscribe before Start so that an exit request raised during startup is not lost.
        _controller.ExitRequested += ExitApplication;
        _mainWindow = new MainWindow(_controller);
        CreateTrayIcon();

        _controller.Start();
        _mainWindow.Show();
    }

    /// <summary>右键菜单项对应用户最常用的操作；名称保持项目的产品语言。</summary>
    private void CreateTrayIcon()
    {
        WinForms.ContextMenuStrip menu = new();
        AddMenuItem(menu, "所有备忘", () => _controller?.OpenAllMemos());
        AddMenuItem(menu, "展开侧边栏", () => _controller?.ExpandSidebar());
        AddMenuItem(menu, "重新识别", () => _controller?.RecognizeNow());
        AddMenuItem(menu, "设置", () => _controller?.OpenSettingsWindow());
        AddMenuItem(menu, "检测中心", () => _controller?.OpenDiagnosticsWindow());
        AddMenuItem(menu, "检查并自动升级", () => _controller?.CheckForUpdatesAsync(true));
        AddMenuItem(menu, "打开数据目录", () => _controller?.OpenDataDirectory());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        AddMenuItem(menu, "退出", ExitApplication);

        _trayIcon = new WinForms.NotifyIcon
        {
            Text = $"{UiText.Get("SidebarWindow_Text_024")} {AppVersionInfo.DisplayVersion}",
            Icon = LoadTrayIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    private static void AddMenuItem(
        WinForms.ContextMenuStrip menu,
        string text,
        Action action)
    {
        // 每个托盘命令都不能把异常推到消息循环边界之外。
        menu.Items.Add(text, null, (_, _) => RunGuarded(text, action));
    }

    private static Icon LoadTrayIcon()
    {
        try
        {
            Uri uri = new("pack://application:,,,/Assets/logo.ico");
            StreamResourceInfo? resource = GetResourceStream(uri);
            if (resource is not null)
            {
                using Stream stream = resource.Stream;
                return new Icon(stream);
            }
        }
        catch (Exception exception) when (exception is IOException
            or ArgumentException or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Warn($"加载托盘图标失败：{exception.Message}");
        }

        return SystemIcons.Application;
    }

    private void DisposeTray()
    {
        if (_trayIcon is null)
        {
            return;
        }

        // Hiding before Dispose removes the icon from the notification area right away instead of
        // leaving a stale one.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Clearing the field makes a second call a no-op.
        _trayIcon = null;
    }

    private void ShowMainWindow()
    {
        _mainWindow?.ShowAndActivate();
    }

    /// <summary>
    /// 退出必须等当前托盘/UI 事件回到 Dispatcher 后再执行，
    /// 否则 Windows Forms 与 WPF 可能在同一输入事件中互相重入。
    /// </summary>
    private void ExitApplication()
    {
        // This only stops calls made after shutdown has begun. Calls made before the posted
        // callback runs each queue their own callback.
        if (_shuttingDown)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (_mainWindow is not null)
            {
                // Without this flag, MainWindow.OnClosing would cancel the close and only hide the
                // window.
                _mainWindow.AllowClose = true;
            }

            ShutdownNow();
        });
    }

    private void ShutdownNow()
    {
        _shuttingDown = true;
        Shutdown();
    }

    /// <summary>三条未处理异常入口分别对应 WPF UI、CLR 线程与任务的未观察异常。</summary>
    private void RegisterExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // The process may still terminate here; this only logs. A non-Exception object is logged
        // as null.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            WindowDiagnosticLogger.Instance.Error(
                "未处理的域异常",
                args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WindowDiagnosticLogger.Instance.Error("未观察到的任务异常", args.Exception);
            // Marking it observed keeps an escalation policy from turning it into a crash.
            args.SetObserved();
        };
    }

    private static void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        WindowDiagnosticLogger.Instance.Error("界面线程未处理异常", e.Exception);
        // Every UI-thread exception is logged and swallowed, so the application keeps running.
        e.Handled = true;
    }

    private static void RunGuarded(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error(
                $"托盘命令“{name}”失败",
                exception);
        }

    }
}
