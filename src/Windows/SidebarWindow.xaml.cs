using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using weibianji.App.Association;
using weibianji.App.Docking;
using weibianji.App.Infrastructure;
using weibianji.App.Localization;
using weibianji.App.Memos;

namespace weibianji.App.Windows;

public partial class SidebarWindow : Window
{
    private enum SidebarPanel
    {
        Todos,
        Archive,
        Settings,
        Diagnostics,
        About,
    }

    private const string WebsiteUrl = "https://notes-home.example";
    /// <summary>
    /// How long a notice stays on screen. Each new notice restarts the full interval rather than
    /// adding to what remains.
    /// </summary>
    private const int NoticeDurationSeconds = 4;
    private readonly ObservableCollection<TodoItemViewModel> _todos = new();
    private readonly ObservableCollection<ArchiveItemViewModel> _archives = new();
    private readonly DockController _controller;
    private readonly DispatcherTimer _noticeTimer;
    private SidebarPanel _panel;
    private bool _drawerOpen;
    /// <summary>
    /// Key of the association list that was last turned into cards. RefreshAssociations compares
    /// against it to skip rebuilding when nothing changed.
    /// </summary>
    private string _associationSignature = string.Empty;
    private string? _loadedScope;
    /// <summary>
    /// Created lazily by EnsureSettingsView on first use and then reused, so its host content is
    /// set only once.
    /// </summary>
    private SettingsPanelView? _settingsView;
    private DiagnosticsPanelView? _diagnosticsView;
    /// <summary>
    /// True only while NotifyChanged is inside the controller call. OnControllerMemosChanged reads
    /// it so that a change this window made itself does not trigger a reload of its own list.
    /// </summary>
    private bool _selfNotify;
    private TodoItemViewModel? _lastFocused;

    public static string AppVersion => AppVersionInfo.Current;

    /// <summary>
    /// Binds both lists before any refresh runs. It also wires the notice timer and subscribes to
    /// the controller's change and notice events, removing those subscriptions on Closed so the
    /// controller no longer calls into a closed window.
    /// </summary>
    public SidebarWindow(DockController controller)
    {
        _controller = controller;
        InitializeComponent();
        TodoList.ItemsSource = _todos;
        ArchiveList.ItemsSource = _archives;
        AboutVersionText.Text = "v" + AppVersion;
        FooterBrandText.Text = UiText.Get("SidebarWindow_Text_024") + " v" + AppVersion;
        ApplyCornerRadius(controller.Settings.WindowCornerRadius);
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(NoticeDurationSeconds) };
        // One tick is enough: the timer stops itself and hides the notice, and ShowNotice starts
        // it again for the next message.
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            NoticeText.Visibility = Visibility.Collapsed;
        };
        _controller.MemosChanged += OnControllerMemosChanged;
        _controller.Notice += ShowNotice;
        IsVisibleChanged += OnVisibleChanged;
        Closed += (_, _) =>
        {
            _controller.MemosChanged -= OnControllerMemosChanged;
            _controller.Notice -= ShowNotice;
        };
        RefreshHeaderAndPanels();
    }

    /// <summary>
    /// True when the window is visible and a TextBox inside it holds keyboard focus. Non-forced
    /// reloads use this to avoid replacing the list while the user types.
    /// </summary>
    public bool IsEditing =>
        IsVisible && IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox;

    /// <summary>默认状态：备忘面板、抽屉收起。</summary>
    public bool IsDefaultPanel => _panel == SidebarPanel.Todos && !_drawerOpen;

    public void ApplyCornerRadius(int radius)
    {
        // Keeps the radius within 0 to 32. For example, 40 becomes 32 and -5 becomes 0.
        ShellBorder.CornerRadius = new CornerRadius(Math.Clamp(radius, 0, 32));
    }

    public void Refresh()
    {
        RefreshHeaderAndPanels();
        if (_loadedScope != _controller.CurrentScopeKey)
        {
            ReloadTodos(force: true);
        }

        UpdateFooterBadge();
    }

    private void RefreshHeaderAndPanels()
    {
        UpdateHeader();
        DetailBanner.Visibility = _controller.IsDetailMode ? Visibility.Visible : Visibility.Collapsed;
        // The unbound hint shows only when there is no binding and the sidebar is not in detail
        // mode. Detail mode hides it even while unbound.
        UnboundHintCard.Visibility = !_controller.IsBound && !_controller.IsDetailMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateDrawerState();
        RefreshAssociations();
        // The diagnostics view refreshes only while its panel is showing. When another panel is
        // active it waits until ApplyPanel opens it.
        if (_panel == SidebarPanel.Diagnostics)
        {
            _diagnosticsView?.Refresh();
        }
    }

    /// <summary>
    /// The header has three states, checked in priority order: detail mode, then bound, then
    /// unbound. Detail mode wins even when a binding exists.
    /// </summary>
    private void UpdateHeader()
    {
        HeaderTitleText.Text = _controller.CurrentDisplayName;
        string statusColor;
        string subtitle;
        if (_controller.IsDetailMode)
        {
            statusColor = "#2563EB";
            subtitle = "当前备忘属于：" + _controller.DetailDisplayName;
        }
        else if (_controller.IsBound)
        {
            statusColor = "#15803D";
            subtitle = "已绑定：" + _controller.CurrentDisplayName;
        }
        else
        {
            statusColor = "#B45309";
            subtitle = UiText.Get("SidebarWindow_Text_004");
        }

        HeaderStatusDot.Fill = UiFactory.Brush(statusColor);
        HeaderSubtitleText.Foreground = UiFactory.Brush(statusColor);
        HeaderSubtitleText.Text = subtitle;
    }

    private void RefreshAssociations()
    {
        var hits = _controller.ActiveAssociations;
        var signature = string.Join(
            "|",
            hits.Select(h => $"{h.Memo.ScopeKey}/{h.Memo.TodoId}/{h.Level}/{h.Score}"));
        if (signature == _associationSignature)
        {
            return;
        }

        _associationSignature = signature;
        // Rebuilds all cards from scratch. Each card is handed the controller's OpenAssociation as
        // its action.
        AssociationList.Children.Clear();
        foreach (var hit in hits)
        {
            var card = AssociationCardFactory.Create(hit, _controller.OpenAssociation);
            AssociationList.Children.Add(card);
        }

        AssociationCountText.Text = hits.Count.ToString();
        AssociationAlertPanel.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the count of all active memos, capped at "99+". For example, 120 displays "99+", while
    /// 0 hides the badge and shows the plain icon in its place.
    /// </summary>
    private void UpdateFooterBadge()
    {
        try
        {
            var count = _controller.Memos.CountAllActive();
            AllMemosBadgeText.Text = count > 99 ? "99+" : count.ToString();
            AllMemosBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AllMemosIcon.Visibility = count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("统计备忘数量失败", ex);
        }
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            RefreshHeaderAndPanels();
            ReloadTodos(force: true);
            UpdateFooterBadge();
        }
        else
        {
            FlushAllTodos();
            PurgeBlankTodos();
        }
    }

    private void OnControllerMemosChanged()
    {
        // Skips the reload for changes this window raised itself and while hidden. The badge still
        // updates in every case.
        if (!_selfNotify && IsVisible)
        {
            ReloadTodos(force: false);
        }

        UpdateFooterBadge();
    }

    // ------------------------------------------------------------------
    // 备忘 todo 列表
    // ------------------------------------------------------------------

    private void ReloadTodos(bool force)
    {
        // A non-forced reload is skipped while the user is typing in the same scope, so a store
        // change does not replace the text box under the caret. A scope change or a forced call
        // always reloads.
        var scope = _controller.CurrentScopeKey;
        if (!force && IsEditing && _loadedScope == scope)
        {
            return;
        }

        try
        {
            // Pending edits of the old view models are written and blank rows deleted before those
            // objects are discarded by Clear. Without this, unsaved text would be lost on reload.
            FlushAllTodos();
            PurgeBlankTodos();
            ICurrentMemoStore store = _controller.Memos;
            MigrateLegacyMemo(store, scope);
            _todos.Clear();
            foreach (var todo in store.LoadTodos(scope))
            {
                // 兜底：残留的空白 todo 直接丢弃（DB 也一并物理删除）。
                if (todo.IsEmpty)
                {
                    store.DeleteTodo(todo.Id);
                    continue;
                }

                _todos.Add(CreateViewModel(todo));
            }

            // The scope is recorded only after a successful load. After a failure the old scope
            // stays recorded, so the next Refresh sees the mismatch and tries again.
            _loadedScope = scope;
            _lastFocused = null;
            UpdateEmptyHint();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("读取备忘失败", ex);
        }
    }

    /// <summary>把旧版每个 scope 单条备忘升级为第一条 todo。</summary>
    private static void MigrateLegacyMemo(ICurrentMemoStore store, string scope)
    {
        var legacy = store.LoadMemo(scope);
        if (legacy.IsEmpty)
        {
            return;
        }

        var todo = store.AddTodo(scope, legacy.Content);
        if (legacy.Attachments.Count > 0)
        {
            store.UpdateTodo(todo.Id, legacy.Content, legacy.Attachments);
        }

        store.SaveMemo(scope, string.Empty, Array.Empty<MemoAttachment>());
    }

    private TodoItemViewModel CreateViewModel(MemoTodo todo)
    {
        // The view model receives SaveTodo as its save callback, so every persisted edit goes
        // through the same store-update, notify and notice path.
        return new TodoItemViewModel(todo, _controller.Attachments, SaveTodo);
    }

    private void SaveTodo(TodoItemViewModel vm)
    {
        try
        {
            _controller.Memos.UpdateTodo(vm.Id, vm.Content, vm.Attachments);
            NotifyChanged();
            ShowNotice(UiText.Format("CsFmt_26a6bea514f6", DateTime.Now));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("保存备忘失败", ex);
        }
    }

    private void NotifyChanged()
    {
        // The flag is reset in finally, so an exception from a controller listener cannot leave
        // the window ignoring all later change events.
        _selfNotify = true;
        try
        {
            _controller.NotifyMemosChanged();
        }
        finally
        {
            _selfNotify = false;
        }

        UpdateFooterBadge();
    }

    private void FlushAllTodos()
    {
        // Iterates over a copy, so the loop is not broken if the collection changes during a
        // flush.
        foreach (var todo in _todos.ToList())
        {
            todo.Flush();
        }
    }

    /// <summary>把正文与图片都为空的 todo 直接清理掉（DB 行一并物理删除）。</summary>
    private void PurgeBlankTodos()
    {
        // Takes a copy because the loop removes items from _todos. Each deletion has its own try,
        // so one failure leaves only that item in the list and the rest are still purged.
        foreach (var todo in _todos.Where(t => t.IsEmpty).ToList())
        {
            try
            {
                _controller.Memos.DeleteTodo(todo.Id);
                _todos.Remove(todo);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                ReportError("清理空白备忘失败", ex);
            }
        }

        UpdateEmptyHint();
    }

    /// <summary>离开备忘面板时顺手清理一次空白项。</summary>
    private void PurgeBlankTodosWhenLeaving()
    {
        if (_panel != SidebarPanel.Todos)
        {
            FlushAllTodos();
            PurgeBlankTodos();
        }
    }

    private void UpdateEmptyHint()
    {
        TodoEmptyHint.Visibility = _todos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private TodoItemViewModel? AddTodo(int? insertIndex = null)
    {
        try
        {
            var todo = _controller.Memos.AddTodo(_controller.CurrentScopeKey, string.Empty);
            var vm = CreateViewModel(todo);
            if (insertIndex != null && insertIndex >= 0 && insertIndex <= _todos.Count)
            {
                _todos.Insert(insertIndex.Value, vm);
                // 库里的新待办排在末尾，存下屏幕上的顺序，重新载入时它才留在这里。
                _controller.Memos.ReorderTodos(_controller.CurrentScopeKey, _todos.Select(t => t.Id).ToList());
            }
            else
            {
                _todos.Add(vm);
            }

            UpdateEmptyHint();
            // Focus is deferred to Input priority so the list can first generate a container for
            // the new item.
            Dispatcher.BeginInvoke(new Action(() => FocusTodo(vm)), DispatcherPriority.Input);
            return vm;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("新增备忘失败", ex);
            return null;
        }
    }

    private void FocusTodo(TodoItemViewModel vm)
    {
        // UpdateLayout forces containers to be generated for the new item. If there is still no
        // container, nothing is focused. Otherwise the window is activated and the caret is placed
        // at the end of the text.
        TodoList.UpdateLayout();
        var container = TodoList.ItemContainerGenerator.ContainerFromItem(vm);
        if (container == null)
        {
            return;
        }

        if (FindDescendant<TextBox>(container) is TextBox textBox)
        {
            Activate();
            textBox.Focus();
            Keyboard.Focus(textBox);
            textBox.CaretIndex = textBox.Text.Length;
            textBox.BringIntoView();
        }
    }

    private void OnAddTodoClick(object sender, RoutedEventArgs e)
    {
        AddTodo();
    }

    /// <summary>在便签卡片空白区双击 = 新增一条待办并聚焦（卡片内部双击仍保留默认的全选/切换行为）。</summary>
    private void OnTodoSurfaceMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || e.OriginalSource is not DependencyObject dependency)
        {
            return;
        }

        if (FindTodoViewModel(dependency) != null)
        {
            return; // 双击落在某条 todo 的文本区 / 复选框上，交给它们处理
        }

        if (dependency.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>() != null)
        {
            return; // 双击落在按钮上
        }

        e.Handled = true;
        AddTodo();
    }

    private void OnTodoCheckClick(object sender, RoutedEventArgs e)
    {
        var vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null)
        {
            return;
        }

        try
        {
            // 勾选 = 完成，本条直接移入存档，不再常驻备忘。
            vm.Flush();
            _controller.Memos.CompleteAndArchiveTodo(vm.Id);
            _todos.Remove(vm);
            UpdateEmptyHint();
            NotifyChanged();
            ShowNotice(UiText.Get("Cs_d007630a7514"));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("完成备忘失败", ex);
            // On failure the list is reloaded from the store, so the screen matches what was
            // actually saved.
            ReloadTodos(force: true);
        }
    }

    private void OnTodoDeleteClick(object sender, RoutedEventArgs e)
    {
        var vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null)
        {
            return;
        }

        var summary = MemoOverviewText.BuildSummary(vm.Content, vm.Images.Count);
        if (!vm.IsEmpty && !TodoDeleteConfirmationWindow.Confirm(this, summary))
        {
            return;
        }

        try
        {
            // The store row is removed first, then each image attachment is deleted through the
            // attachment store.
            _controller.Memos.DeleteTodo(vm.Id);
            foreach (var image in vm.Images.ToList())
            {
                _controller.Attachments.Delete(image.Attachment);
            }

            _todos.Remove(vm);
            UpdateEmptyHint();
            NotifyChanged();
            ShowNotice(UiText.Get("Cs_318b87edbc14"));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("删除备忘失败", ex);
        }
    }

    private void OnTodoTextGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _lastFocused = FindTodoViewModel(sender as DependencyObject);
    }

    private void OnTodoTextLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Leaving a text box writes its pending edit.
        FindTodoViewModel(sender as DependencyObject)?.Flush();
    }

    private void OnTodoTextKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox || FindTodoViewModel(textBox) is not TodoItemViewModel vm)
        {
            return;
        }

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Ctrl+V is intercepted only when the clipboard holds an image and no text. With text
        // present, the text box's normal paste runs.
        if (e.Key == Key.V && ctrl && TryClipboardHasOnlyImage())
        {
            e.Handled = true;
            PasteClipboardImage(vm);
            return;
        }

        // 光标在末尾时回车 = 在下方新开一条待办（Shift+Enter 保留默认换行）。
        if (e.Key == Key.Enter && !shift && !ctrl
            && textBox.CaretIndex == textBox.Text.Length
            && !string.IsNullOrWhiteSpace(textBox.Text))
        {
            e.Handled = true;
            vm.Flush();
            AddTodo(_todos.IndexOf(vm) + 1);
        }
    }

    private static bool TryClipboardHasOnlyImage()
    {
        try
        {
            // Clipboard access can fail while another process holds the clipboard. That
            // ExternalException is treated as "no image".
            return Clipboard.ContainsImage() && !Clipboard.ContainsText();
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    /// <summary>粘贴 / 截取窗口的目标 todo：焦点所在的那条，否则末尾那条，没有就新建一条。</summary>
    private TodoItemViewModel? TargetTodo()
    {
        TodoItemViewModel? vm;
        if (_lastFocused != null && _todos.Contains(_lastFocused))
        {
            vm = _lastFocused;
        }
        else
        {
            vm = _todos.LastOrDefault();
            if (vm == null)
            {
                return AddTodo();
            }
        }

        return vm;
    }

    private void OnPasteImageClick(object sender, RoutedEventArgs e)
    {
        var vm = TargetTodo();
        if (vm != null)
        {
            PasteClipboardImage(vm);
        }
    }

    private void PasteClipboardImage(TodoItemViewModel vm)
    {
        try
        {
            // Checks for an image again, because the paste button reaches here without the key
            // handler's check.
            if (!Clipboard.ContainsImage())
            {
                ShowNotice("剪贴板中没有图片。");
                return;
            }

            var image = Clipboard.GetImage();
            if (image == null)
            {
                ShowNotice("无法读取剪贴板图片。");
                return;
            }

            AttachBitmap(vm, image);
            ShowNotice(UiText.Format("CsFmt_ae06f0c4b042", vm.Images.Count));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("粘贴图片失败", ex);
        }
    }

    private void AttachBitmap(TodoItemViewModel vm, BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var buffer = new MemoryStream();
        encoder.Save(buffer);
        vm.AddImage(_controller.Attachments.Save(buffer.ToArray(), ".png"));
    }

    private async void OnCaptureWindowClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var bytes = await _controller.CaptureTargetWindowPngAsync();
            if (bytes == null || bytes.Length == 0)
            {
                ShowNotice("无法截取目标窗口，请先点击微信窗口激活。");
                return;
            }

            var vm = TargetTodo();
            if (vm != null)
            {
                vm.AddImage(_controller.Attachments.Save(bytes, ".png"));
                ShowNotice(UiText.Format("CsFmt_ae06f0c4b042", vm.Images.Count));
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("截取窗口失败", ex);
        }
    }

    private void OnTodoImageClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not TodoImageViewModel image
            || FindTodoViewModel(sender as DependencyObject) is not TodoItemViewModel vm)
        {
            return;
        }

        e.Handled = true;
        if (image.Path == null)
        {
            ShowNotice("图片文件已不存在。");
            return;
        }

        var preview = new AttachmentPreviewWindow(image.Path, () =>
        {
            vm.RemoveImage(image);
            ShowNotice(UiText.Get("SidebarWindow_Header_020"));
        })
        {
            Owner = this,
        };
        preview.Show();
    }

    // ------------------------------------------------------------------
    // todo 拖拽排序
    // ------------------------------------------------------------------

    private Point _dragStart;
    private TodoItemViewModel? _dragSource;

    private void OnTodoCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragSource = null;
        if (e.OriginalSource is not DependencyObject dependency)
        {
            return;
        }

        // Presses on text boxes, buttons or images never arm a drag, so typing, clicking and image
        // previews keep working.
        if (dependency.FindAncestor<TextBox>() != null
            || dependency.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>() != null
            || dependency.FindAncestor<Image>() != null)
        {
            return; // 文本框 / 复选框 / 图片操作不触发拖拽
        }

        // Recorded relative to the window, the same space OnTodoCardMouseMove measures in, so the
        // distance is comparable.
        _dragStart = e.GetPosition(this);
        _dragSource = FindTodoViewModel(sender as DependencyObject);
    }

    private void OnTodoCardMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragSource == null || e.LeftButton != MouseButtonState.Pressed || sender is not DependencyObject dependency)
        {
            return;
        }

        var diff = e.GetPosition(this) - _dragStart;
        // The drag starts once either axis reaches the system minimum drag distance. A tiny wobble
        // below both limits is ignored.
        if (Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance
            && Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance)
        {
            return;
        }

        var source = _dragSource;
        _dragSource = null;
        // The source is cleared before DoDragDrop, which does not return until the drop finishes.
        DragDrop.DoDragDrop(dependency, new DataObject(typeof(TodoItemViewModel), source), DragDropEffects.Move);
    }

    private void OnTodoCardDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(TodoItemViewModel)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTodoCardDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(TodoItemViewModel)) is not TodoItemViewModel source
            || FindTodoViewModel(sender as DependencyObject) is not TodoItemViewModel target
            || ReferenceEquals(source, target))
        {
            return;
        }

        e.Handled = true;
        var from = _todos.IndexOf(source);
        var to = _todos.IndexOf(target);
        if (from < 0 || to < 0)
        {
            return;
        }

        // Move places the source at the target's index. For example, [A,B,C] with A dropped on C
        // becomes [B,C,A]. The full new order is then saved. The on-screen order stays even if
        // saving fails.
        _todos.Move(from, to);
        try
        {
            _controller.Memos.ReorderTodos(_controller.CurrentScopeKey, _todos.Select(t => t.Id).ToList());
            NotifyChanged();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("保存排序失败", ex);
        }
    }

    // ------------------------------------------------------------------
    // 存档
    // ------------------------------------------------------------------

    private TodoItemViewModel? _archiveTarget;

    private void OnArchiveClick(object sender, RoutedEventArgs e)
    {
        var vm = TargetTodo();
        if (vm == null || vm.IsEmpty)
        {
            ShowNotice(UiText.Get("Cs_9f7c044c926d"));
            return;
        }

        vm.Flush();
        var hasContent = !string.IsNullOrWhiteSpace(vm.Content);
        var hasImages = vm.HasImages;
        if (hasContent && hasImages)
        {
            _archiveTarget = vm;
            ShowNotice(UiText.Get("Cs_af9fdba177ab"));
            ArchiveChoiceOverlay.Visibility = Visibility.Visible;
            return;
        }

        ArchiveTodo(vm, hasImages ? ArchiveContentKind.ImagesOnly : ArchiveContentKind.Full);
    }

    private void OnArchiveChoiceClick(object sender, RoutedEventArgs e)
    {
        // The target is read before CloseArchiveOverlay clears it. The button's Tag must name an
        // ArchiveContentKind value, or nothing is archived.
        var vm = _archiveTarget;
        CloseArchiveOverlay();
        if (vm == null || sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out ArchiveContentKind kind))
        {
            return;
        }

        ArchiveTodo(vm, kind);
    }

    private void OnArchiveCancelClick(object sender, RoutedEventArgs e)
    {
        CloseArchiveOverlay();
        ShowNotice(UiText.Get("Cs_c434a208681e"));
    }

    /// <summary>
    /// Clicking the dimmed backdrop cancels the choice silently. Unlike the cancel button, it shows
    /// no notice.
    /// </summary>
    private void OnArchiveOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseArchiveOverlay();
    }

    private void OnArchiveCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marks presses inside the choice card handled, so they do not bubble up to the backdrop
        // handler and close the overlay.
        e.Handled = true;
    }

    private void CloseArchiveOverlay()
    {
        ArchiveChoiceOverlay.Visibility = Visibility.Collapsed;
        _archiveTarget = null;
    }

    private void ArchiveTodo(TodoItemViewModel vm, ArchiveContentKind kind)
    {
        try
        {
            var archived = _controller.Memos.ArchiveTodo(vm.Id, kind);
            ReloadTodos(force: true);
            NotifyChanged();
            ShowNotice(archived == null ? UiText.Get("Cs_9f7c044c926d")
                : kind == ArchiveContentKind.ImagesOnly ? UiText.Get("Cs_19616d359447")
                : UiText.Get("Cs_b2e90a1beafc"));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("存档失败", ex);
        }
    }

    private static TodoItemViewModel? FindTodoViewModel(DependencyObject? start)
    {
        var current = start;
        while (current != null)
        {
            if (current is FrameworkElement element && element.DataContext is TodoItemViewModel vm)
            {
                return vm;
            }

            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private void ReloadArchives()
    {
        try
        {
            // Lists archives of the current scope only and updates the count text. On failure the
            // list may stay partly filled.
            _archives.Clear();
            foreach (var archive in _controller.Memos.LoadArchives(_controller.CurrentScopeKey))
            {
                _archives.Add(new ArchiveItemViewModel(archive));
            }

            ArchiveCountText.Text = $"共 {_archives.Count} 条";
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("读取历史存档失败", ex);
        }
    }

    private void OnRestoreArchiveClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ArchiveItemViewModel archive)
        {
            return;
        }

        try
        {
            // The archive is restored into the current scope. The archive list reloads whether or
            // not the archive was found, but change listeners are notified only on success.
            var restored = _controller.Memos.RestoreArchive(archive.Memo.Id, _controller.CurrentScopeKey);
            if (restored == null)
            {
                ShowNotice("存档不存在，无法恢复。");
            }
            else
            {
                ShowNotice("历史：已恢复到备忘");
                NotifyChanged();
            }

            ReloadArchives();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("恢复存档失败", ex);
        }
    }

    private void OnDeleteArchiveClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ArchiveItemViewModel archive)
        {
            return;
        }

        try
        {
            // The archive row is deleted first, then the attachment files it referenced.
            _controller.Memos.DeleteArchive(archive.Memo.Id);
            foreach (var attachment in archive.Memo.Attachments)
            {
                _controller.Attachments.Delete(attachment);
            }

            ShowNotice("已删除该存档。");
            ReloadArchives();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("删除存档失败", ex);
        }
    }

    private void OnDismissAssociationClick(object sender, RoutedEventArgs e)
    {
        _controller.DismissAssociations();
    }

    private void OnAllMemosClick(object sender, RoutedEventArgs e)
    {
        _controller.OpenAllMemos();
    }

    private void OnHistoryClick(object sender, RoutedEventArgs e)
    {
        TogglePanel(SidebarPanel.Archive);
    }

    private void OnOpenDataDirectoryClick(object sender, RoutedEventArgs e)
    {
        _controller.OpenDataDirectory();
    }

    private void OnDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        TogglePanel(SidebarPanel.Diagnostics);
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        TogglePanel(SidebarPanel.Settings);
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        TogglePanel(SidebarPanel.About);
    }

    private void OnBackToTodosClick(object sender, RoutedEventArgs e)
    {
        _panel = SidebarPanel.Todos;
        ApplyPanel();
    }

    private void OnOpenWebsiteClick(object sender, RoutedEventArgs e)
    {
        var error = WindowExtensions.OpenUrl(WebsiteUrl);
        if (error != null)
        {
            ShowNotice(error);
        }
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        ShowNotice("正在检查更新（当前 v" + AppVersion + "）...");
        await _controller.CheckForUpdatesAsync(interactive: true);
    }

    private void TogglePanel(SidebarPanel target)
    {
        _panel = _panel == target ? SidebarPanel.Todos : target;
        ApplyPanel();
    }

    private void ApplyPanel()
    {
        // Exactly one panel becomes visible. Then only that panel loads its data, and About needs
        // no loading.
        BoundContentPanel.Visibility = Show(_panel == SidebarPanel.Todos);
        ArchiveModePanel.Visibility = Show(_panel == SidebarPanel.Archive);
        SettingsModePanel.Visibility = Show(_panel == SidebarPanel.Settings);
        DiagnosticsModePanel.Visibility = Show(_panel == SidebarPanel.Diagnostics);
        AboutPanel.Visibility = Show(_panel == SidebarPanel.About);
        switch (_panel)
        {
            case SidebarPanel.Todos:
                ReloadTodos(force: false);
                break;
            case SidebarPanel.Archive:
                ReloadArchives();
                break;
            case SidebarPanel.Settings:
                EnsureSettingsView().LoadFromController();
                break;
            case SidebarPanel.Diagnostics:
                EnsureDiagnosticsView().Refresh();
                break;
        }
        PurgeBlankTodosWhenLeaving();
    }

    private SettingsPanelView EnsureSettingsView()
    {
        if (_settingsView != null)
        {
            return _settingsView;
        }

        _settingsView = new SettingsPanelView(_controller, showCancel: false);
        // Closing from inside the settings view is deferred through the dispatcher, so the panel
        // switch runs after the view's own handler has finished.
        _settingsView.CloseRequested += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            _panel = SidebarPanel.Todos;
            ApplyPanel();
        }));
        SettingsPanelHost.Content = _settingsView;
        return _settingsView;
    }

    private DiagnosticsPanelView EnsureDiagnosticsView()
    {
        if (_diagnosticsView != null)
        {
            return _diagnosticsView;
        }

        _diagnosticsView = new DiagnosticsPanelView(_controller);
        DiagnosticsPanelHost.Content = _diagnosticsView;
        return _diagnosticsView;
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    // ------------------------------------------------------------------
    // 识别抽屉
    // ------------------------------------------------------------------

    private void UpdateDrawerState()
    {
        // Syncs the drawer, its arrow rotation and the fingerprint button with the binding. The
        // name box is left alone while the user is typing in it. A binding's name fills the box
        // only when it is blank, whereas the last recognized text overwrites the box whenever
        // there is no binding.
        RecognitionDrawer.Visibility = Show(_drawerOpen);
        RecognitionDrawerButton.RenderTransformOrigin = new Point(0.5, 0.5);
        RecognitionDrawerButton.RenderTransform = new RotateTransform(_drawerOpen ? 180 : 0);
        UpdateFingerprintButton.IsEnabled = _controller.CurrentBinding != null;
        if (!DrawerNameBox.IsKeyboardFocusWithin)
        {
            var binding = _controller.CurrentBinding;
            if (binding != null)
            {
                if (string.IsNullOrWhiteSpace(DrawerNameBox.Text))
                {
                    DrawerNameBox.Text = binding.DisplayName;
                }
            }
            else if (!string.IsNullOrWhiteSpace(_controller.Current.LastOcrText))
            {
                DrawerNameBox.Text = _controller.Current.LastOcrText;
            }
        }
    }

    private void OnRecognitionDrawerClick(object sender, RoutedEventArgs e)
    {
        // Opening the drawer prefills an empty name box with the binding's name, or else the last
        // recognized text.
        _drawerOpen = !_drawerOpen;
        if (_drawerOpen && string.IsNullOrWhiteSpace(DrawerNameBox.Text))
        {
            DrawerNameBox.Text = _controller.CurrentBinding?.DisplayName
                                 ?? _controller.Current.LastOcrText
                                 ?? string.Empty;
        }

        UpdateDrawerState();
    }

    private async void OnRecognizeNameClick(object sender, RoutedEventArgs e)
    {
        await RunDrawerActionAsync(RecognizeButton, async () =>
        {
            // A recognized title replaces the name box text. When the controller returns no
            // message, the status shows the title instead.
            var (title, message) = await _controller.RecognizeTitleNameAsync();
            if (!string.IsNullOrWhiteSpace(title))
            {
                DrawerNameBox.Text = title;
            }

            return message ?? "识别结果：" + title;
        });
    }

    private async void OnBindClick(object sender, RoutedEventArgs e)
    {
        // A null result from binding is replaced with a confirmation that uses the trimmed name.
        await RunDrawerActionAsync(BindButton, async () =>
            await _controller.BindCurrentAsync(DrawerNameBox.Text) ?? "已绑定：" + DrawerNameBox.Text.Trim());
    }

    private async void OnUpdateFingerprintClick(object sender, RoutedEventArgs e)
    {
        await RunDrawerActionAsync(UpdateFingerprintButton, async () =>
            await _controller.UpdateFingerprintAsync() ?? "指纹样本已更新。");
    }

    private void OnDrawerNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // 绑定仍在等待时按钮已禁用，回车同样不能再发起一次绑定
            if (BindButton.IsEnabled)
                OnBindClick(sender, e);
        }
    }

    private async Task RunDrawerActionAsync(Button button, Func<Task<string>> action)
    {
        // The button is disabled while the action runs, so repeated clicks cannot start it twice.
        // finally re-enables it and refreshes the header, because binding or recognition may have
        // changed state.
        button.IsEnabled = false;
        try
        {
            var message = await action();
            ShowDrawerStatus(message);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("识别抽屉操作失败", ex);
            // A failure is both logged and shown in the drawer's own status line, not only as a
            // notice.
            ShowDrawerStatus("操作失败：" + ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
            RefreshHeaderAndPanels();
        }
    }

    private void ShowDrawerStatus(string text)
    {
        DrawerStatusText.Text = text;
        DrawerStatusText.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // 常规面板
    // ------------------------------------------------------------------

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _controller.CollapseSidebar();
    }

    private void OnExitDetailClick(object sender, RoutedEventArgs e)
    {
        _controller.ExitDetailMode();
    }

    // ------------------------------------------------------------------
    // 浮窗提示
    // ------------------------------------------------------------------

    private void ShowNotice(string message)
    {
        // Blank messages are ignored. Stopping and then starting the timer gives each new message
        // the full interval.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        NoticeText.Text = message;
        NoticeText.Visibility = Visibility.Visible;
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private void ReportError(string action, Exception ex)
    {
        // Logs under a sidebar prefix and shows the action plus the exception message as a notice.
        WindowDiagnosticLogger.Instance.Error("侧边栏：" + action, ex);
        ShowNotice($"{action}：{ex.Message}");
    }

    private static bool IsRecoverable(Exception ex)
    {
        // Only these exception types are caught by the handlers' when filters. Any other exception
        // is not caught here.
        return ex is IOException
            or InvalidOperationException
            or UnauthorizedAccessException
            or ArgumentException
            or ExternalException
            or NotSupportedException
            or TimeoutException;
    }
}
