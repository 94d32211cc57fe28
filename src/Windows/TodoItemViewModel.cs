using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using weibianji.App.Infrastructure;
using weibianji.App.Memos;

namespace weibianji.App.Windows;

/// <summary>
/// 侧边栏中的一条待办。正文每改一个字都标为未保存，停顿片刻后由计时器保存，
/// 不必每次按键都写库；离开输入框、隐藏窗口时再 Flush 一次，未保存的文字不会只留在内存里。
/// </summary>
public sealed class TodoItemViewModel : INotifyPropertyChanged
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1.5);

    private readonly MemoAttachmentStore _attachments;
    private readonly Action<TodoItemViewModel> _save;
    private readonly DispatcherTimer _saveTimer;
    private string _content;
    private bool _unsaved;

    public TodoItemViewModel(MemoTodo todo, MemoAttachmentStore attachments, Action<TodoItemViewModel> save)
    {
        Id = todo.Id;
        _content = todo.Content;
        _attachments = attachments;
        _save = save;
        Images = new ObservableCollection<TodoImageViewModel>(
            todo.Attachments.Select(a => new TodoImageViewModel(a, attachments.ResolvePath(a))));
        _saveTimer = new DispatcherTimer { Interval = SaveDelay };
        _saveTimer.Tick += (_, _) => Flush();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public long Id { get; }

    public string Content
    {
        get => _content;
        set
        {
            if (_content == value)
            {
                return;
            }

            _content = value;
            _unsaved = true;
            _saveTimer.Stop();
            _saveTimer.Start();
            OnPropertyChanged();
        }
    }

    public ObservableCollection<TodoImageViewModel> Images { get; }

    public IReadOnlyList<MemoAttachment> Attachments => Images.Select(i => i.Attachment).ToList();

    public bool HasImages => Images.Count > 0;

    public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && Images.Count == 0;

    public void AddImage(MemoAttachment attachment)
    {
        Images.Add(new TodoImageViewModel(attachment, _attachments.ResolvePath(attachment)));
        _unsaved = true;
        Flush();
    }

    /// <summary>从本条移除图片并删除它的文件。</summary>
    public void RemoveImage(TodoImageViewModel image)
    {
        if (!Images.Remove(image))
        {
            return;
        }

        _unsaved = true;
        Flush();
        try
        {
            _attachments.Delete(image.Attachment);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 图片已从备忘中移除；文件若仍被预览占用，只留下一个无人引用的文件。
            WindowDiagnosticLogger.Instance.Warn("删除图片文件失败：" + ex.Message);
        }
    }

    /// <summary>有未保存的修改时立即保存，否则什么也不做。</summary>
    public void Flush()
    {
        _saveTimer.Stop();
        if (!_unsaved)
        {
            return;
        }

        _unsaved = false;
        _save(this);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>待办中的一张图片；文件已不存在时 <see cref="Path"/> 为 null。</summary>
public sealed record TodoImageViewModel(MemoAttachment Attachment, string? Path);

/// <summary>历史存档中的一条；界面绑定 Memo.Content。</summary>
public sealed record ArchiveItemViewModel(ArchivedMemo Memo);
