using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace weibianji.App.Docking;

/// <summary>
/// 系统级快捷键：在一个只收消息的窗口上用 RegisterHotKey 注册，按下时在界面线程回调。
/// 快捷键以“Ctrl+Alt+M”这样的文字保存在设置里。
/// </summary>
public sealed class GlobalShortcutService : IDisposable
{
    private const int WmHotKey = 0x0312;
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint ModShift = 0x4;
    private const uint ModWin = 0x8;
    private const uint ModNoRepeat = 0x4000;

    private readonly Action _pressed;
    private HwndSource? _source;
    private int _currentId;
    private int _lastId;

    public GlobalShortcutService(Action pressed)
    {
        _pressed = pressed;
    }

    public static string Format(ModifierKeys modifiers, Key key)
    {
        List<string> parts = [];
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    private static bool TryParse(string text, out ModifierKeys modifiers, out Key key)
    {
        modifiers = ModifierKeys.None;
        key = Key.None;
        string[] parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        foreach (string part in parts[..^1])
        {
            ModifierKeys? modifier = part.ToLowerInvariant() switch
            {
                "ctrl" => ModifierKeys.Control,
                "alt" => ModifierKeys.Alt,
                "shift" => ModifierKeys.Shift,
                "win" => ModifierKeys.Windows,
                _ => null,
            };
            if (modifier is null)
            {
                return false;
            }

            modifiers |= modifier.Value;
        }

        return Enum.TryParse(parts[^1], ignoreCase: true, out key) && key != Key.None;
    }

    /// <summary>注册新的快捷键；成功后才注销旧的，所以失败时旧快捷键仍然有效。</summary>
    /// <returns>null 表示成功，否则是给用户看的原因。</returns>
    public string? Register(string shortcut)
    {
        if (!TryParse(shortcut, out ModifierKeys modifiers, out Key key))
        {
            return $"无法识别快捷键“{shortcut}”。";
        }

        _source ??= CreateSource();
        int id = ++_lastId;
        uint nativeModifiers = ModNoRepeat
            | (modifiers.HasFlag(ModifierKeys.Alt) ? ModAlt : 0)
            | (modifiers.HasFlag(ModifierKeys.Control) ? ModControl : 0)
            | (modifiers.HasFlag(ModifierKeys.Shift) ? ModShift : 0)
            | (modifiers.HasFlag(ModifierKeys.Windows) ? ModWin : 0);
        if (!RegisterHotKey(_source.Handle, id, nativeModifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
        {
            return $"快捷键 {shortcut} 注册失败，可能已被其他程序占用。";
        }

        Unregister();
        _currentId = id;
        return null;
    }

    public void Unregister()
    {
        if (_currentId != 0 && _source is not null)
        {
            UnregisterHotKey(_source.Handle, _currentId);
        }

        _currentId = 0;
    }

    public void Dispose()
    {
        Unregister();
        _source?.Dispose();
        _source = null;
    }

    private HwndSource CreateSource()
    {
        // HWND_MESSAGE (-3) 作父窗口：不可见、不进任务栏，只用来接收 WM_HOTKEY。
        HwndSource source = new(new HwndSourceParameters("weibianji-shortcut") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        source.AddHook(WndProc);
        return source;
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotKey && wParam.ToInt32() == _currentId)
        {
            handled = true;
            _pressed();
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
