using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using weibianji.App.Association;
using weibianji.App.Infrastructure;
using weibianji.App.Memos;
using weibianji.App.Recognition;
using weibianji.App.Sessions;
using weibianji.App.Windows;
using WinForms = System.Windows.Forms;

namespace weibianji.App.Docking;

/// <summary>
/// 程序的中枢：创建并连接各会话应用的运行态、OCR、存储、设置、自动更新、快捷键与各个窗口，
/// 窗口通过它读写备忘并发出命令。识别与停靠分别在另外两个部分文件中。
/// </summary>
public sealed partial class DockController : IDisposable
{
    private readonly LocalDataDirectoryService _data;
    private readonly SqliteDatabase _database;
    private readonly Dispatcher _dispatcher;
    private readonly LocalOcrProbeService _ocr = new();
    private readonly ConversationAppSelection _selection;
    private readonly Dictionary<IConversationAppAdapter, AppRuntime> _runtimes;
    private readonly AutoUpdateService _updates;
    private readonly GlobalShortcutService _shortcut;
    private readonly Dictionary<string, Window> _toolWindows = [];
    private AssociationBlacklist _blacklist;
    private SidebarWindow? _sidebar;
    private AllMemosWindow? _allMemos;
    private string? _detailScopeKey;

    public DockController(LocalDataDirectoryService data, SqliteDatabase database)
    {
        _data = data;
        _database = database;
        _dispatcher = Dispatcher.CurrentDispatcher;
        MemoOperationLogger logger = new(data.LogsDirectory);
        IReadOnlyList<IConversationAppAdapter> adapters = [new WeChatAdapter()];
        _selection = new ConversationAppSelection(adapters);
        _runtimes = adapters.ToDictionary(a => a, a => new AppRuntime(a, database, logger, _ocr));
        Attachments = new MemoAttachmentStore(data.AttachmentsDirectory);
        Settings = UiSettings.Load(SettingsPath);
        _blacklist = AssociationBlacklist.Load(BlacklistPath);
        _updates = new AutoUpdateService(
            data.RootDirectory,
            _dispatcher,
            message => Notice?.Invoke(message),
            () => ExitRequested?.Invoke());
        _shortcut = new GlobalShortcutService(OpenAllMemos);
    }

    public event Action? ExitRequested;

    public event Action? MemosChanged;

    public event Action<string>? Notice;

    public UiSettings Settings { get; private set; }

    /// <summary>当前前台会话应用的运行态。</summary>
    public AppRuntime Current => _runtimes[_selection.Current];

    public ICurrentMemoStore Memos => Current.Memos;

    public ICurrentMemoOverviewStore OverviewStore => Current.Overview;

    public MemoAttachmentStore Attachments { get; }

    public SessionBinding? CurrentBinding =>
        Current.CurrentBindingId.Length == 0 ? null : Current.Sessions.Get(Current.CurrentBindingId);

    public bool IsBound => CurrentBinding is not null;

    /// <summary>已绑定时是会话名；未绑定时是最近识别到的标题，还没有时是应用名。</summary>
    public string CurrentDisplayName =>
        CurrentBinding?.DisplayName
        ?? (Current.LastOcrText.Length > 0 ? Current.LastOcrText : Current.Scope.DisplayName);

    /// <summary>详情模式下是所查看会话的范围，否则是当前会话的范围。</summary>
    public string CurrentScopeKey => _detailScopeKey ?? Current.ScopeKeyFor(CurrentBinding);

    public bool IsDetailMode => _detailScopeKey is not null;

    public string DetailDisplayName { get; private set; } = string.Empty;

    public IReadOnlyList<AssociationHit> ActiveAssociations { get; private set; } = [];

    private string SettingsPath => Path.Combine(_data.RootDirectory, "settings.json");

    private string BlacklistPath => Path.Combine(_data.RootDirectory, "association-blacklist.txt");

    public void Start()
    {
        _updates.Start();
        if (_shortcut.Register(Settings.AllMemosShortcut) is string error)
        {
            WindowDiagnosticLogger.Instance.Warn(error);
        }

        _sidebar = new SidebarWindow(this) { ShowActivated = false, Topmost = true };
        StartDocking();
        UpdateConversationStatus();
    }

    public void Dispose()
    {
        StopDocking();
        _shortcut.Dispose();
        _updates.Dispose();
    }

    public Task<UpdateCheckResult> CheckForUpdatesAsync(bool interactive) => _updates.CheckAndApplyAsync(interactive);

    // ------------------------------------------------------------------
    // 备忘
    // ------------------------------------------------------------------

    /// <summary>在侧边栏中查看另一会话的备忘，直到 <see cref="ExitDetailMode"/>。</summary>
    public void EnterDetailMode(string scopeKey, string objectName)
    {
        _detailScopeKey = scopeKey;
        DetailDisplayName = objectName;
        _hasPendingTodos = null;
        _sidebar?.Refresh();
        // 侧边栏打开旧版单条备忘时会把它升级为待办，所有备忘窗口里的旧行随之失效。
        _allMemos?.Reload();
        ExpandSidebar();
    }

    public void ExitDetailMode()
    {
        _detailScopeKey = null;
        DetailDisplayName = string.Empty;
        _hasPendingTodos = null;
        _sidebar?.Refresh();
    }

    public void NotifyMemosChanged()
    {
        MemosChanged?.Invoke();
        _allMemos?.Reload();
    }

    /// <summary>截取会话应用窗口为 PNG；找不到窗口时为 null。</summary>
    public async Task<byte[]?> CaptureTargetWindowPngAsync()
    {
        NativeWindowInfo? window = FindAppWindow(Current);
        if (window is null)
        {
            return null;
        }

        return await Task.Run(() =>
        {
            using System.Drawing.Bitmap bitmap = CaptureScreen(window.Bounds);
            using MemoryStream stream = new();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        });
    }

    /// <summary>把会话应用带到前台，用它自己的搜索（Ctrl+F、粘贴名称、回车）打开备忘所属会话。</summary>
    /// <returns>null 表示已发出跳转，否则是不能跳转的原因。</returns>
    public async Task<string?> JumpToConversationAsync(CurrentMemoOverviewItem item)
    {
        if (!item.IsBound)
        {
            return "这条备忘不属于已绑定的会话，无法跳转。";
        }

        NativeWindowInfo? window = NativeWindowEnumeration.FindMainWindow(Current.Adapter);
        if (window is null)
        {
            return NoWindowMessage(Current);
        }

        try
        {
            Clipboard.SetText(item.ObjectName);
        }
        catch (COMException ex)
        {
            return "剪贴板被占用，无法跳转：" + ex.Message;
        }

        NativeWindowEnumeration.BringToFront(window.Handle);
        // 每一步之间稍等，让会话应用来得及打开搜索框、显示搜索结果。
        await Task.Delay(300);
        WinForms.SendKeys.SendWait("^f");
        await Task.Delay(300);
        WinForms.SendKeys.SendWait("^v");
        await Task.Delay(600);
        WinForms.SendKeys.SendWait("{ENTER}");
        return null;
    }

    // ------------------------------------------------------------------
    // 关联提醒
    // ------------------------------------------------------------------

    public void OpenAssociation(AssociationHit hit)
    {
        EnterDetailMode(hit.Memo.ScopeKey, hit.Memo.ObjectName);
    }

    /// <summary>忽略当前这批关联；同样的一批不会再出现，直到出现不同的关联。</summary>
    public void DismissAssociations()
    {
        _dismissedAssociations = AssociationSignature(ActiveAssociations);
        ActiveAssociations = [];
        _sidebar?.Refresh();
    }

    public IReadOnlyList<string> GetBlacklistCustomWords() => _blacklist.CustomWords;

    public void SaveBlacklist(IReadOnlyList<string> words)
    {
        try
        {
            _blacklist = AssociationBlacklist.Save(BlacklistPath, words);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("保存关联黑名单失败", ex);
            Notice?.Invoke("关联黑名单保存失败：" + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // 设置与数据
    // ------------------------------------------------------------------

    /// <summary>快捷键改了就先注册，注册失败时什么也不保存。</summary>
    /// <returns>null 表示已保存，否则是失败原因。</returns>
    public string? ApplySettings(UiSettings draft)
    {
        if (draft.AllMemosShortcut != Settings.AllMemosShortcut && _shortcut.Register(draft.AllMemosShortcut) is string error)
        {
            return error;
        }

        // 设置面板打开期间气泡可能被拖动过，以正在生效的气泡位置为准。
        return SaveSettings(draft with { BubbleOffsetX = Settings.BubbleOffsetX, BubbleOffsetY = Settings.BubbleOffsetY });
    }

    public void ResetSettings()
    {
        UiSettings defaults = new();
        if (defaults.AllMemosShortcut != Settings.AllMemosShortcut && _shortcut.Register(defaults.AllMemosShortcut) is string error)
        {
            WindowDiagnosticLogger.Instance.Warn(error);
        }

        SaveSettings(defaults);
    }

    public void ResetBubblePosition()
    {
        SaveSettings(Settings with { BubbleOffsetX = null, BubbleOffsetY = null });
    }

    /// <summary>删除全部备忘、存档、会话绑定与图片附件。</summary>
    /// <returns>null 表示已清空，否则是失败原因。</returns>
    public string? ClearAllData()
    {
        try
        {
            _database.DeleteAllData();
            Attachments.DeleteAll();
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("清空本地数据失败", ex);
            return "清空失败：" + ex.Message;
        }

        foreach (AppRuntime runtime in _runtimes.Values)
        {
            runtime.CurrentBindingId = string.Empty;
            runtime.UnbindEvidenceCount = 0;
            runtime.Registration.Clear();
        }

        _detailScopeKey = null;
        WindowDiagnosticLogger.Instance.Info("本地数据已清空");
        OnConversationChanged();
        NotifyMemosChanged();
        return null;
    }

    private string? SaveSettings(UiSettings settings)
    {
        Settings = settings;
        if (!settings.EnableCrossConversationAssociationAlerts && ActiveAssociations.Count > 0)
        {
            // 关掉提醒时，已显示的关联卡片也一并收起。
            ActiveAssociations = [];
            _sidebar?.Refresh();
        }

        _sidebar?.ApplyCornerRadius(settings.WindowCornerRadius);
        UpdateDocking();
        try
        {
            settings.Save(SettingsPath);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("保存设置失败", ex);
            return "设置保存失败：" + ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // 窗口与命令
    // ------------------------------------------------------------------

    public void OpenAllMemos()
    {
        if (_allMemos is null)
        {
            _allMemos = new AllMemosWindow(this);
            _allMemos.Closed += (_, _) => _allMemos = null;
            _allMemos.Show();
        }
        else
        {
            _allMemos.Reload();
        }

        BringToFront(_allMemos);
    }

    public void OpenSettingsWindow()
    {
        ShowToolWindow("设置", window =>
        {
            SettingsPanelView panel = new(this, showCancel: true);
            panel.CloseRequested += window.Close;
            return panel;
        });
    }

    public void OpenDiagnosticsWindow()
    {
        ShowToolWindow("检测中心", _ => new DiagnosticsPanelView(this));
    }

    public void OpenDataDirectory()
    {
        if (WindowExtensions.OpenUrl(_data.RootDirectory) is string error)
        {
            Notice?.Invoke(error);
        }
    }

    /// <summary>每种工具窗口只开一个，再次打开时带到前台。</summary>
    private void ShowToolWindow(string title, Func<Window, UIElement> createContent)
    {
        if (!_toolWindows.TryGetValue(title, out Window? window))
        {
            window = new Window
            {
                Title = title + " - 微边记",
                Width = 440,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            window.Content = new Border { Padding = new Thickness(12), Child = createContent(window) };
            window.Closed += (_, _) => _toolWindows.Remove(title);
            _toolWindows[title] = window;
            window.Show();
        }

        BringToFront(window);
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    private void UpdateConversationStatus()
    {
        WindowDiagnosticLogger.Instance.SetStatus(
            "conversation",
            IsBound ? CurrentDisplayName : "未绑定（" + CurrentDisplayName + "）");
    }
}
