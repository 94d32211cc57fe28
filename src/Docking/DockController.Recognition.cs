using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using weibianji.App.Infrastructure;
using weibianji.App.Recognition;
using weibianji.App.Sessions;

namespace weibianji.App.Docking;

/// <summary>识别当前会话：截取标题栏，先比对图像指纹，认不出再 OCR 并与已绑定的会话名比对。</summary>
public sealed partial class DockController
{
    private const double TitleTolerance = 0.8;
    private const double TitleSeparation = 0.1;
    private const int UnbindEvidenceThreshold = 3;
    private static readonly TimeSpan ManualBindingProtection = TimeSpan.FromSeconds(30);

    private bool _recognizing;

    /// <summary>一次标题读取的结果：指纹命中时不做 OCR。</summary>
    private sealed record TitleReading(string Fingerprint, SessionBinding? ByFingerprint, OcrTitleResult? Ocr, OcrNameMatch? Match);

    public void RecognizeNow()
    {
        _ = RunRecognitionPassAsync(null);
    }

    /// <returns>清洗后的标题与 null；或 null 与失败原因。</returns>
    public async Task<(string?, string?)> RecognizeTitleNameAsync()
    {
        AppRuntime runtime = Current;
        NativeWindowInfo? window = FindAppWindow(runtime);
        if (window is null)
        {
            return (null, NoWindowMessage(runtime));
        }

        OcrTitleResult? result = await Task.Run(() =>
        {
            using Bitmap? title = CaptureTitle(runtime, window);
            return title is null ? null : _ocr.ProbeTitle(title);
        });
        if (result is not { Ok: true })
        {
            return (null, "识别失败：" + (result?.Error ?? "窗口太小，截不到标题栏。"));
        }

        string cleaned = OcrDisplayNameMatcher.Clean(result.Text);
        runtime.LastOcrText = cleaned;
        return cleaned.Length == 0 ? (null, "没有识别到会话名称。") : (cleaned, null);
    }

    /// <summary>把当前会话绑定到这个名称：已有同名绑定就用它，否则新建；OCR 读法不同时记为别名。</summary>
    public Task<string?> BindCurrentAsync(string name)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return Task.FromResult<string?>("请先填写会话名称。");
        }

        AppRuntime runtime = Current;
        SessionBinding binding = runtime.Sessions.FindByDisplayName(trimmed) ?? runtime.Sessions.Create(trimmed);
        if (runtime.LastOcrText.Length > 0 && !string.Equals(runtime.LastOcrText, trimmed, StringComparison.OrdinalIgnoreCase))
        {
            runtime.Sessions.AddAlias(binding.Id, runtime.LastOcrText);
        }

        SwitchBinding(runtime, binding.Id);
        // 手动绑定后几次自动识别不得把它改掉，免得 OCR 的一次误读推翻用户的选择。
        runtime.ProtectManualBinding(ManualBindingProtection);
        return Task.FromResult<string?>(null);
    }

    /// <summary>把当前标题栏的图像指纹存到当前绑定上，以后同样的标题不必 OCR。</summary>
    public async Task<string?> UpdateFingerprintAsync()
    {
        AppRuntime runtime = Current;
        SessionBinding? binding = CurrentBinding;
        if (binding is null)
        {
            return "当前会话未绑定，无法更新指纹。";
        }

        NativeWindowInfo? window = FindAppWindow(runtime);
        if (window is null)
        {
            return NoWindowMessage(runtime);
        }

        string? fingerprint = await Task.Run(() =>
        {
            using Bitmap? title = CaptureTitle(runtime, window);
            return title is null ? null : Fingerprint(title);
        });
        if (fingerprint is null)
        {
            return "窗口太小，截不到标题栏。";
        }

        runtime.Sessions.SetFingerprint(binding.Id, fingerprint);
        runtime.LastTitleFingerprint = fingerprint;
        return null;
    }

    /// <param name="window">轮询已找到的会话应用窗口；为 null 时在这里查找。</param>
    private async Task RunRecognitionPassAsync(NativeWindowInfo? window)
    {
        if (_recognizing)
        {
            return;
        }

        AppRuntime runtime = Current;
        window ??= FindAppWindow(runtime);
        if (window is null)
        {
            return;
        }

        _recognizing = true;
        try
        {
            // OCR 会阻塞调用线程，所以截图、指纹与识别都在后台线程做，结果回到界面线程再应用。
            TitleReading? reading = await Task.Run(() => ReadTitle(runtime, window));
            if (reading is not null)
            {
                ApplyReading(runtime, reading);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or ArgumentException or InvalidOperationException
            or IOException or SqliteException)
        {
            WindowDiagnosticLogger.Instance.Error("识别当前会话失败", ex);
        }
        finally
        {
            _recognizing = false;
        }
    }

    private TitleReading? ReadTitle(AppRuntime runtime, NativeWindowInfo window)
    {
        using Bitmap? title = CaptureTitle(runtime, window);
        if (title is null)
        {
            return null;
        }

        string fingerprint = Fingerprint(title);
        IReadOnlyList<SessionBinding> bindings = runtime.Sessions.LoadAll();
        SessionBinding? known = bindings.FirstOrDefault(b => b.TitleFingerprint.Length > 0 && b.TitleFingerprint == fingerprint);
        if (known is not null)
        {
            return new TitleReading(fingerprint, known, null, null);
        }

        OcrTitleResult ocr = _ocr.ProbeTitle(title);
        OcrNameMatch? match = ocr.Ok ? OcrDisplayNameMatcher.Match(ocr.Text, bindings, TitleTolerance, TitleSeparation) : null;
        return new TitleReading(fingerprint, null, ocr, match);
    }

    private void ApplyReading(AppRuntime runtime, TitleReading reading)
    {
        runtime.LastTitleFingerprint = reading.Fingerprint;
        SessionBinding? target = reading.ByFingerprint;
        OcrNameMatch? match = reading.Match;
        if (reading.Ocr is { Ok: false } failed)
        {
            WindowDiagnosticLogger.Instance.SetStatus("ocr", $"{failed.Engine} 识别失败：{failed.Error}");
            return;
        }

        if (match is not null)
        {
            bool readingChanged = runtime.LastOcrText != match.CleanedText;
            runtime.LastOcrText = match.CleanedText;
            if (readingChanged && ReferenceEquals(runtime, Current))
            {
                // 未绑定时侧边栏标题是最近的读法，从一个认不出的会话换到另一个时也要跟着变。
                _sidebar?.Refresh();
                UpdateConversationStatus();
            }

            WindowDiagnosticLogger.Instance.SetStatus("ocr", $"{reading.Ocr!.Engine}：{match.CleanedText}（{match.Best?.DisplayName ?? "无匹配"} {match.BestScore:0.00}）");
            // 难分高下的读法（如 张三 与 张三丰）只要当前绑定在最高分里，就确认当前会话，不算认不出。
            SessionBinding? current = new[] { match.Best, match.SecondScore == match.BestScore ? match.Second : null }
                .FirstOrDefault(b => b is not null && b.Id == runtime.CurrentBindingId);
            target = match.IsReliable ? match.Best : match.BestScore >= TitleTolerance ? current : null;
        }
        else
        {
            WindowDiagnosticLogger.Instance.SetStatus("ocr", "指纹命中：" + target!.DisplayName);
        }

        if (target is not null && target.Id == runtime.CurrentBindingId)
        {
            runtime.UnbindEvidenceCount = 0;
            runtime.Registration.Observe(null);
            return;
        }

        if (runtime.IsManualBindingProtected(DateTimeOffset.Now))
        {
            return;
        }

        if (target is not null)
        {
            runtime.Registration.Observe(null);
            SwitchBinding(runtime, target.Id);
            return;
        }

        // 认不出：只有与所有绑定都不像的标题才可能是新会话，连续几次同样的读法才登记。
        string? newTitle = runtime.Registration.Observe(match is { BestScore: < TitleTolerance } ? match.CleanedText : null);
        if (newTitle is not null)
        {
            WindowDiagnosticLogger.Instance.Info("自动登记新会话：" + newTitle);
            SwitchBinding(runtime, runtime.Sessions.Create(newTitle).Id);
            return;
        }

        // 一次认不出可能只是切换中的残影，累积几次后才退回未绑定范围。
        runtime.UnbindEvidenceCount++;
        if (runtime.UnbindEvidenceCount >= UnbindEvidenceThreshold && runtime.CurrentBindingId.Length > 0)
        {
            SwitchBinding(runtime, string.Empty);
        }
    }

    private void SwitchBinding(AppRuntime runtime, string bindingId)
    {
        runtime.CurrentBindingId = bindingId;
        runtime.UnbindEvidenceCount = 0;
        runtime.Sessions.SetCurrentSessionId(bindingId);
        if (ReferenceEquals(runtime, Current))
        {
            OnConversationChanged();
        }
    }

    private static NativeWindowInfo? FindAppWindow(AppRuntime runtime)
    {
        return NativeWindowEnumeration.FindMainWindow(runtime.Adapter) is { IsMinimized: false } window ? window : null;
    }

    private static string NoWindowMessage(AppRuntime runtime)
    {
        return $"未找到{runtime.Scope.DisplayName}窗口，请先打开并还原{runtime.Scope.DisplayName}。";
    }

    /// <summary>截取标题栏；窗口尺寸或显示缩放变化时先由适配器重算标题栏与消息区。窗口太小时为 null。</summary>
    private static Bitmap? CaptureTitle(AppRuntime runtime, NativeWindowInfo window)
    {
        double scale = NativeWindowEnumeration.DpiScale(window.Handle);
        if (runtime.TitleRegion is null || runtime.TitleRegionWindowSize != window.Bounds.Size || runtime.TitleRegionScale != scale)
        {
            runtime.TitleRegion = runtime.Adapter.TitleRegion(window.Bounds.Size, scale);
            runtime.MessageRegion = runtime.Adapter.MessageRegion(window.Bounds.Size, scale);
            runtime.TitleRegionWindowSize = window.Bounds.Size;
            runtime.TitleRegionScale = scale;
        }

        return CaptureRegion(runtime.TitleRegion.Value, window);
    }

    private static Bitmap? CaptureRegion(Rectangle region, NativeWindowInfo window)
    {
        if (region.IsEmpty)
        {
            return null;
        }

        region.Offset(window.Bounds.Location);
        return CaptureScreen(region);
    }

    private static Bitmap CaptureScreen(Rectangle bounds)
    {
        Bitmap bitmap = new(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return bitmap;
    }

    /// <summary>
    /// 均值哈希：缩成 32×8 的灰度图，每个像素亮于均值记 1，写成十六进制。
    /// 同一标题每次截到的图几乎一样，哈希也就一样；换了会话标题，哈希随之改变。
    /// </summary>
    private static string Fingerprint(Bitmap title)
    {
        using Bitmap small = new(title, new Size(32, 8));
        int[] gray = new int[small.Width * small.Height];
        for (int i = 0; i < gray.Length; i++)
        {
            Color color = small.GetPixel(i % small.Width, i / small.Width);
            gray[i] = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
        }

        double mean = gray.Average();
        StringBuilder hex = new(gray.Length / 4);
        for (int i = 0; i < gray.Length; i += 4)
        {
            int nibble = 0;
            for (int bit = 0; bit < 4; bit++)
            {
                nibble = (nibble << 1) | (gray[i + bit] > mean ? 1 : 0);
            }

            hex.Append("0123456789abcdef"[nibble]);
        }

        return hex.ToString();
    }
}
