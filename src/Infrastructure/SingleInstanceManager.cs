/*
 * Decides whether this process is the first instance and lets later instances wake it. The
 * constructor creates or opens a named mutex, limited to the current session, along with an
 * auto-reset named event. Only the first instance registers a thread-pool wait on the event, and
 * that wait calls the callback each time the event is set. A later instance calls
 * SignalExistingInstance to set the event. Dispose unregisters the wait, closes the event, and
 * releases the mutex if this instance owned it.
 */
using System.IO;
using System.Threading;

namespace weibianji.App.Infrastructure;

/// <summary>
/// 使用命名 Mutex 保证全程序只有一个窗口实例，并用命名事件实现
/// "再次启动时唤醒已有实例" 的语义。
/// 进程异常退出时 Mutex 由操作系统自动归还，不存在残留锁。
/// </summary>
public sealed class SingleInstanceManager : IDisposable
{
    private const string MutexName = @"Local\weibianji.single-instance.v1";
    private const string ActivateEventName = @"Local\weibianji.activate.v1";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activateEvent;
    private readonly RegisteredWaitHandle? _registration;
    private bool _disposed;

    public SingleInstanceManager(Action onActivateRequested)
    {
        ArgumentNullException.ThrowIfNull(onActivateRequested);

        // With initiallyOwned true, ownership is granted only when the mutex is newly created; a
        // later process gets firstInstance false and does not own the mutex.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var firstInstance);
        IsFirstInstance = firstInstance;

        _activateEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            ActivateEventName);

        // 仅在第一实例上监听唤醒事件。
        if (firstInstance)
        {
            // executeOnlyOnce false keeps the wait armed after each signal; the callback runs on a
            // thread-pool thread, so any UI work it does has to be marshalled.
            _registration = ThreadPool.RegisterWaitForSingleObject(
                _activateEvent,
                callBack: (_, _) => onActivateRequested(),
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: false);
        }
    }

    public bool IsFirstInstance { get; }

    /// <summary>通知已有实例把自己带到前台。</summary>
    public void SignalExistingInstance()
    {
        try
        {
            _activateEvent.Set();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Warn("唤醒已运行实例失败：" + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // The wait is unregistered before the event is closed, so the callback is no longer tied
        // to a closed handle.
        _registration?.Unregister(null);
        _activateEvent.Dispose();

        if (IsFirstInstance)
        {
            try
            {
                // Ownership belongs to the thread that ran the constructor, so releasing from any
                // other thread throws.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // 当前线程不拥有 Mutex，忽略即可。
            }
        }

        _mutex.Dispose();
    }
}
