using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using weibianji.App.Docking;
using weibianji.App.Infrastructure;
using weibianji.App.Localization;
using weibianji.App.Memos;

namespace weibianji.App.Windows;

/// <summary>One row of the all-memos table.</summary>
public sealed class AllMemoRow(int index, CurrentMemoOverviewItem item)
{
    /// <summary>
    /// 1-based position in load order. Filtering does not renumber rows.
    /// </summary>
    public int Index { get; } = index;

    public CurrentMemoOverviewItem Item { get; } = item;

    /// <summary>
    /// MinValue means no timestamp, so the column stays blank.
    /// </summary>
    public string UpdatedText => Item.UpdatedAt == DateTimeOffset.MinValue
        ? string.Empty
        : Item.UpdatedAt.LocalDateTime.ToString("MM-dd HH:mm");

    public string ObjectName => Item.ObjectName;

    public string Summary => Item.Summary;

    /// <summary>
    /// Only memos bound to an object can jump.
    /// </summary>
    public bool CanJump => Item.IsBound;
}

public partial class AllMemosWindow : Window
{
    private readonly DockController _controller;
    private readonly ObservableCollection<AllMemoRow> _rows = [];
    private readonly ICollectionView _view;

    public AllMemosWindow(DockController controller)
    {
        InitializeComponent();
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = FilterRow;
        MemoGrid.ItemsSource = _view;
        Reload();
    }

    public void Reload()
    {
        try
        {
            IReadOnlyList<CurrentMemoOverviewItem> memos = _controller.OverviewStore.LoadAllActiveMemos();
            // Rows are cleared only after the load succeeds, so a failed load keeps the previous
            // list on screen.
            _rows.Clear();

            for (int i = 0; i < memos.Count; i++)
            {
                _rows.Add(new AllMemoRow(i + 1, memos[i]));
            }
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException
            or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Error("加载所有备忘失败", exception);
            SummaryText.Text = $"加载失败：{exception.Message}";
            // Skips RefreshSummary so the error text stays visible.
            return;
        }

        RefreshSummary();
    }

    private bool FilterRow(object candidate)
    {
        string keyword = SearchBox?.Text?.Trim() ?? string.Empty;
        // An empty or whitespace keyword shows every row.
        if (string.IsNullOrEmpty(keyword) || candidate is not AllMemoRow row)
        {
            return true;
        }

        // Search uses the full content, not the shortened Summary, and ignores case.
        return row.ObjectName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || row.Item.Content.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshSummary()
    {
        // Every "0" in the localized template is replaced by the total, e.g. "共 0 条" with 12 rows
        // becomes "共 12 条". The template must contain no other zero.
        SummaryText.Text = UiText.Get("AllMemosWindow_Text_005")
            .Replace("0", _rows.Count.ToString());
        // The total counts all rows, while the empty hint depends only on rows that pass the
        // filter.
        int visible = _view.Cast<object>().Count();
        EmptyText.Visibility = visible == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The filter is re-run on each keystroke.
        _view.Refresh();
        RefreshSummary();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        // Only rows passing the filter are copied, in view order.
        List<AllMemoRow> visible = _view.Cast<AllMemoRow>().ToList();
        if (visible.Count == 0)
        {
            return;
        }

        StringBuilder builder = new();
        foreach (AllMemoRow row in visible)
        {
            builder.AppendLine(
                $"{row.ObjectName}\t{row.UpdatedText}\t{row.Item.Content.Replace("\r\n", " ").Replace('\n', ' ')}");
        }

        try
        {
            Clipboard.SetText(builder.ToString());
            SummaryText.Text = $"已复制 {visible.Count} 条备忘到剪贴板。";
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
            SummaryText.Text = $"复制失败（剪贴板被占用）：{exception.Message}";
        }
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click elsewhere opens detail mode, except the per-row buttons.
        if (e.OriginalSource is DependencyObject source
            && source.FindAncestor<Button>() is not null)
        {
            return;
        }

        if (MemoGrid.SelectedItem is AllMemoRow row)
        {
            _controller.EnterDetailMode(row.Item.ScopeKey, row.ObjectName);
        }
    }

    private async void OnJumpClick(object sender, RoutedEventArgs e)
    {
        AllMemoRow? row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        try
        {
            // A null reason means the jump succeeded.
            string? reason = await _controller.JumpToConversationAsync(row.Item);
            if (reason is not null)
            {
                SummaryText.Text = reason;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or Win32Exception)
        {
            WindowDiagnosticLogger.Instance.Error("跳转失败", exception);
            SummaryText.Text = exception.Message;
        }
    }

    private void OnCompleteClick(object sender, RoutedEventArgs e)
    {
        AllMemoRow? row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        try
        {
            ICurrentMemoStore memos = _controller.Memos;
            CurrentMemoOverviewItem item = row.Item;
            if (item.IsTodo)
            {
                memos.CompleteAndArchiveTodo(item.TodoId);
            }
            else
            {
                MemoTodo todo = memos.AddTodo(item.ScopeKey, item.Content);
                memos.UpdateTodo(todo.Id, item.Content, item.Attachments);
                memos.CompleteAndArchiveTodo(todo.Id);
                memos.SaveMemo(item.ScopeKey, string.Empty, []);
            }

            _controller.NotifyMemosChanged();
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException
            or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Error("完成备忘失败", exception);
            SummaryText.Text = $"操作失败：{exception.Message}";
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        AllMemoRow? row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        // Declining the confirmation changes nothing.
        if (!TodoDeleteConfirmationWindow.Confirm(this, row.Summary))
        {
            return;
        }

        try
        {
            ICurrentMemoStore memos = _controller.Memos;
            if (row.Item.IsTodo)
            {
                memos.DeleteTodo(row.Item.TodoId);
            }
            else
            {
                memos.SaveMemo(row.Item.ScopeKey, string.Empty, []);
            }

            foreach (MemoAttachment attachment in row.Item.Attachments)
            {
                _controller.Attachments.Delete(attachment);
            }

            // Other views reload from this notification.
            _controller.NotifyMemosChanged();
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException
            or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Error("删除备忘失败", exception);
            SummaryText.Text = $"删除失败：{exception.Message}";
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape inside the search box is left to the box, not used to close the window.
        if (e.Key == Key.Escape && !SearchBox.IsKeyboardFocusWithin)
        {
            Close();
            e.Handled = true;
        }
    }

    private static AllMemoRow? RowOf(object sender)
    {
        // Row buttons carry their row in Tag. Any other sender yields null.
        return (sender as FrameworkElement)?.Tag as AllMemoRow;
    }
}
