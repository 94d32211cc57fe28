using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using weibianji.App.Association;
using weibianji.App.Infrastructure;
using weibianji.App.Windows;

namespace weibianji.App.Docking;

/// <summary>
/// 停靠：定时查看前台窗口，让侧边栏与入口跟着会话应用的窗口走，
/// 并在标题栏变化时识别会话、在开启关联提醒时读聊天区。
/// </summary>
public sealed partial class DockController
{
    private const double SidebarBaseWidth = 340;
    private const double MinSidebarHeight = 200;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>标题栏没变时也每隔几次轮询复核一次，未绑定与自动登记的计数才能累积。</summary>
    private const int RecheckTicks = 10;

    private const int ChatPassTicks = 6;

    private DispatcherTimer? _pollTimer;
    private EntryWindow? _entry;
    private NativeWindowInfo? _appWindow;
    private nint _lastForeground;
    private string _lastForegroundName = string.Empty;
    private Rect _appRect;
    private bool? _expandOverride;
    /// <summary>每个会话只算一次：用户在侧边栏里勾掉最后一条时，不会把正在用的侧边栏收起。</summary>
    private bool? _hasPendingTodos;
    private bool _passRunning;
    private int _ticks;
    private string _dismissedAssociations = string.Empty;

    public void ExpandSidebar()
    {
        _expandOverride = true;
        if (_sidebar is null)
        {
            return;
        }

        UpdateDocking();
        if (!_sidebar.IsVisible)
        {
            // 会话应用不在时，先放在屏幕工作区右侧。
            Rect workArea = SystemParameters.WorkArea;
            _sidebar.Width = SidebarBaseWidth + Settings.SidebarWidthAdjustment;
            _sidebar.Height = workArea.Height;
            _sidebar.Left = workArea.Right - _sidebar.Width;
            _sidebar.Top = workArea.Top;
            _sidebar.Show();
        }

        _entry?.Hide();
        _sidebar.Activate();
    }

    public void CollapseSidebar()
    {
        _expandOverride = false;
        _sidebar?.Hide();
        UpdateDocking();
    }

    private void StartDocking()
    {
        _entry = new EntryWindow();
        _entry.OpenRequested += ExpandSidebar;
        _entry.BubbleMoved += position => SaveSettings(Settings with
        {
            BubbleOffsetX = position.X - _appRect.Left,
            BubbleOffsetY = position.Y - _appRect.Top,
        });
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = PollInterval };
        _pollTimer.Tick += OnPollTick;
        _pollTimer.Start();
    }

    private void StopDocking()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
    }

    /// <summary>会话（或会话应用）变了：重新读聊天、清掉旧的关联，展开状态回到设置决定。</summary>
    private void OnConversationChanged()
    {
        Current.ChatObserver.Reset();
        ActiveAssociations = [];
        _dismissedAssociations = string.Empty;
        _expandOverride = null;
        _hasPendingTodos = null;
        _sidebar?.Refresh();
        UpdateConversationStatus();
        UpdateDocking();
    }

    private async void OnPollTick(object? sender, EventArgs e)
    {
        NativeWindowInfo? app = UpdateDocking();
        if (app is null || _passRunning)
        {
            return;
        }

        _passRunning = true;
        try
        {
            await RunPassesAsync(Current, app);
        }
        catch (Exception ex) when (ex is Win32Exception or ArgumentException or InvalidOperationException
            or IOException or SqliteException)
        {
            WindowDiagnosticLogger.Instance.Error("自动识别失败", ex);
        }
        finally
        {
            _passRunning = false;
        }
    }

    /// <summary>标题栏像素变了（或到了复核的时候）就识别一次；开启关联提醒时隔几次读一次聊天区。</summary>
    private async Task RunPassesAsync(AppRuntime runtime, NativeWindowInfo app)
    {
        _ticks++;
        string? signature = await Task.Run(() =>
        {
            using Bitmap? title = CaptureTitle(runtime, app);
            return title is null ? null : Fingerprint(title);
        });
        if (signature is not null && (signature != runtime.LastTitleWatchSignature || _ticks % RecheckTicks == 0))
        {
            runtime.LastTitleWatchSignature = signature;
            await RunRecognitionPassAsync(app);
        }

        if (!Settings.EnableCrossConversationAssociationAlerts || _ticks % ChatPassTicks != 0 || runtime.MessageRegion is not { IsEmpty: false } region)
        {
            return;
        }

        string scope = runtime.ScopeKeyFor(CurrentBinding);
        AssociationBlacklist blacklist = _blacklist;
        IReadOnlyList<AssociationHit> hits = await Task.Run(() =>
        {
            using Bitmap? area = CaptureRegion(region, app);
            IReadOnlyList<string> lines = area is null ? [] : runtime.ChatObserver.Observe(area);
            return lines.Count == 0
                ? []
                : AssociationMatcher.Match(lines, runtime.Overview.LoadAllActiveMemos(), scope, blacklist);
        });
        string hitSignature = AssociationSignature(hits);
        // 没有新关联时保留原来的；被忽略的同一批不再出现；等读聊天区时提醒被关掉了也不显示。
        if (hits.Count == 0 || hitSignature == _dismissedAssociations || !ReferenceEquals(runtime, Current)
            || !Settings.EnableCrossConversationAssociationAlerts)
        {
            return;
        }

        ActiveAssociations = hits;
        _dismissedAssociations = string.Empty;
        _sidebar?.Refresh();
    }

    private static string AssociationSignature(IReadOnlyList<AssociationHit> hits)
    {
        return string.Join("|", hits.Select(h => $"{h.Memo.ScopeKey}/{h.Memo.TodoId}"));
    }

    /// <summary>
    /// 按前台窗口摆放侧边栏与入口。会话应用或本程序的窗口在前台时，侧边栏停在会话应用窗口旁；
    /// 其他程序在前台、或会话应用最小化、关闭时都隐藏——用户正在侧边栏里打字时除外。
    /// </summary>
    /// <returns>会话应用本身在前台时它的窗口，自动识别只在这时进行；否则为 null。</returns>
    private NativeWindowInfo? UpdateDocking()
    {
        if (_sidebar is null || _entry is null)
        {
            return null;
        }

        nint foreground = NativeWindowEnumeration.Foreground();
        NativeWindowInfo? front = NativeWindowEnumeration.Describe(foreground);
        if (front is not null && front.ProcessName != _lastForegroundName)
        {
            _lastForegroundName = front.ProcessName;
            WindowDiagnosticLogger.Instance.SetStatus("foreground", front.ProcessName);
        }

        if (_selection.Update(foreground))
        {
            OnConversationChanged();
        }

        // 前台窗口变了、或记住的窗口已失效时才重新查找，平时只刷新它的位置与状态。
        NativeWindowInfo? app = _appWindow is null ? null : NativeWindowEnumeration.Describe(_appWindow.Handle);
        if (app is null || foreground != _lastForeground)
        {
            app = NativeWindowEnumeration.FindMainWindow(Current.Adapter);
        }

        _lastForeground = foreground;
        _appWindow = app;
        bool ownFront = front?.ProcessId == Environment.ProcessId;
        bool appFront = front is not null && Current.Adapter.OwnsProcess(front.ProcessName);
        if (app is null || app.IsMinimized)
        {
            // 会话应用不在时，用户仍可在本程序的窗口里使用侧边栏（例如从托盘展开）。
            if (!ownFront)
            {
                HideAll();
            }

            return null;
        }

        if (!appFront && !ownFront)
        {
            HideAll();
            return null;
        }

        Place(app.Bounds);
        if (ShouldExpand())
        {
            _entry.Hide();
            _sidebar.Show();
        }
        else
        {
            // 用户正在打字、或打开了设置、存档等面板时，展开规则不去收起它。
            if (!_sidebar.IsEditing && _sidebar.IsDefaultPanel)
            {
                _sidebar.Hide();
            }

            if (_sidebar.Visibility == Visibility.Visible)
            {
                _entry.Hide();
            }
            else
            {
                _entry.Show();
            }
        }

        return appFront ? app : null;
    }

    private void HideAll()
    {
        _entry?.Hide();
        if (_sidebar is { IsEditing: false })
        {
            _sidebar.Hide();
        }
    }

    /// <summary>设备像素换算为 WPF 单位后，把侧边栏放在会话应用窗口的停靠边外侧。</summary>
    private void Place(Rectangle bounds)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(_sidebar!);
        _appRect = new Rect(
            bounds.Left / dpi.DpiScaleX,
            bounds.Top / dpi.DpiScaleY,
            bounds.Width / dpi.DpiScaleX,
            bounds.Height / dpi.DpiScaleY);
        double width = SidebarBaseWidth + Settings.SidebarWidthAdjustment;
        _sidebar!.Width = width;
        _sidebar.Height = Math.Max(MinSidebarHeight, _appRect.Height + Settings.SidebarHeightAdjustment);
        _sidebar.Top = _appRect.Top;
        _sidebar.Left = Settings.DockSide == DockSide.Left
            ? _appRect.Left - Settings.GapAdjustment - width
            : _appRect.Right + Settings.GapAdjustment;
        _entry!.Place(_appRect, Settings);
    }

    private bool ShouldExpand()
    {
        return _expandOverride ?? Settings.ExpansionCondition switch
        {
            SidebarExpansionCondition.AlwaysExpanded => true,
            SidebarExpansionCondition.AlwaysCollapsed => false,
            _ => _hasPendingTodos ??= Memos.LoadTodos(CurrentScopeKey).Any(t => !t.IsEmpty),
        };
    }
}
