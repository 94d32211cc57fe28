/*
 * Runs the built-in Windows OCR on System.Drawing bitmaps and turns its lines into title and chat
 * results. Both probes go through Recognize, which lazily gets one shared engine, upscales short
 * images and converts them to a SoftwareBitmap through a PNG round trip. It then runs recognition
 * synchronously, normalizes and filters each line's text, and maps word boxes back to the original
 * image's coordinates. The listed WinRT, argument and IO exceptions are logged and returned as
 * failure results instead of propagating.
 */
using System.Drawing;
using System.IO;
using weibianji.App.Infrastructure;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace weibianji.App.Recognition;

public sealed class LocalOcrProbeService : IOcrProbeService
{
    private const string EngineName = "windows-ocr";
    // Windows 内置 OCR（Windows.Media.Ocr）对过小的位图识别不好，
    // 低于最小高度时先把图整体放大再送入识别。
    private const int MinInputHeight = 48;
    /// <summary>
    /// _engine and _engineInitialized are only touched under this lock. The flag records that
    /// creation was attempted, so a null engine, meaning no usable language, is cached as well and
    /// never retried.
    /// </summary>
    private readonly object _engineLock = new();
    private OcrEngine? _engine;
    private bool _engineInitialized;

    public string Name => EngineName;

    public OcrTitleResult ProbeTitle(Bitmap titleBitmap)
    {
        OcrChatResult chat = Recognize(titleBitmap);
        if (!chat.Ok)
        {
            return OcrTitleResult.Failure(EngineName, chat.Error ?? "识别失败");
        }

        // 在标题栏区域取面积最大的一行文本作为会话标题
        List<string> candidates = chat.Lines.Select(l => l.Text).Where(t => t.Length > 0).ToList();
        // Boxes are already in original-image pixels. Because OrderByDescending is stable, a tie
        // in area keeps the earlier line.
        string best = candidates.Count == 0 ? string.Empty : chat.Lines.OrderByDescending(l => l.Box.Width * l.Box.Height).First().Text;
        return new OcrTitleResult(true, best, candidates, EngineName);
    }

    public OcrChatResult ProbeChat(Bitmap chatBitmap)
    {
        return Recognize(chatBitmap);
    }

    private OcrChatResult Recognize(Bitmap bitmap)
    {
        try
        {
            OcrEngine? engine = GetEngine();
            if (engine is null)
            {
                return OcrChatResult.Failure(EngineName, "系统未安装可用的 OCR 语言包。");
            }

            // Example: a 20 px tall title gives Math.Ceiling(48 / 20) = 3, so the image is
            // recognized at 60 px. Any height of 48 or more keeps scale 1, and the bitmap is
            // cloned so the using statement disposes a copy rather than the caller's bitmap.
            double scale = bitmap.Height < MinInputHeight
                ? Math.Ceiling(MinInputHeight / (double)bitmap.Height)
                : 1;
            using Bitmap scaled = scale > 1
                ? Upscale(bitmap, (int)scale)
                : (Bitmap)bitmap.Clone();

            // The size check runs after scaling, because upscaling can push a dimension past the
            // engine's MaxImageDimension.
            if (scaled.Width > OcrEngine.MaxImageDimension || scaled.Height > OcrEngine.MaxImageDimension)
            {
                return OcrChatResult.Failure(EngineName, "图片尺寸超出 OCR 引擎限制。");
            }

            using SoftwareBitmap softwareBitmap = ToSoftwareBitmap(scaled);
            // The WinRT async call is blocked on, so the method stays synchronous for callers.
            var result = engine.RecognizeAsync(softwareBitmap).AsTask().GetAwaiter().GetResult();
            var lines = new List<OcrLine>();
            foreach (var line in result.Lines)
            {
                string text = OcrTextNormalizer.Normalize(line.Text);
                if (text.Length == 0)
                {
                    continue;
                }

                // Every kept line gets the same constant confidence of 0.9, and its box is divided
                // back by the scale used.
                lines.Add(new OcrLine(text, 0.9, ToBox(line, scale)));
            }

            return new OcrChatResult(true, lines, EngineName);
        }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.COMException
            || ex is InvalidOperationException
            || ex is ArgumentException
            || ex is IOException
            || ex is TypeInitializationException
            || ex is PlatformNotSupportedException)
        {
            // Windows OCR 依赖 WinRT + 本地语言包。
            // 运行在 Windows 设置等特殊窗口上时会抛
            // COMException / InvalidOperationException / ArgumentException，
            // 不能让它冒泡穿到 WinForms 消息循环里导致整个前台识别线程崩溃。
            WindowDiagnosticLogger.Instance.Warn($"Windows OCR 识别失败：{ex.Message}");
            return OcrChatResult.Failure(EngineName, ex.Message);
        }
    }

    private OcrEngine? GetEngine()
    {
        lock (_engineLock)
        {
            if (_engineInitialized)
            {
                return _engine;
            }

            _engineInitialized = true;
            // The Simplified Chinese tags are tried in order, and the first one that is supported
            // and actually yields an engine is kept. If none works, the engine comes from the user
            // profile languages, which can also be null.
            string[] languageTags = ["zh-Hans-CN", "zh-CN", "zh-Hans"];
            foreach (string tag in languageTags)
            {
                Language language = new(tag);
                if (OcrEngine.IsLanguageSupported(language))
                {
                    _engine = OcrEngine.TryCreateFromLanguage(language);
                    if (_engine is not null)
                    {
                        return _engine;
                    }
                }
            }

            _engine = OcrEngine.TryCreateFromUserProfileLanguages();
            return _engine;
        }
    }

    /// <summary>
    /// Draws the source into a new 32bpp ARGB bitmap that is factor times larger in each dimension,
    /// using bicubic interpolation. The caller owns and disposes the returned bitmap.
    /// </summary>
    private static Bitmap Upscale(Bitmap source, int factor)
    {
        int width = source.Width * factor;
        int height = source.Height * factor;
        Bitmap result = new(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(result);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, 0, 0, width, height);
        return result;
    }

    private static SoftwareBitmap ToSoftwareBitmap(Bitmap bitmap)
    {
        using MemoryStream stream = new();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        // The position is rewound after saving so the decoder reads the PNG from its start. The
        // decoded pixels are requested as premultiplied Bgra8.
        stream.Position = 0;
        using IRandomAccessStream randomAccessStream = stream.AsRandomAccessStream();
        BitmapDecoder decoder = BitmapDecoder.CreateAsync(randomAccessStream).AsTask().GetAwaiter().GetResult();
        return decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Takes the union of the word rectangles in scaled coordinates, then divides by the scale.
    /// Left and top are truncated while right and bottom are rounded up, so the box still covers
    /// the text. For example, at scale 3 a right edge of 100 becomes ceil(33.33) = 34. A line with
    /// no words yields Rectangle.Empty.
    /// </summary>
    private static Rectangle ToBox(global::Windows.Media.Ocr.OcrLine line, double scale)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = 0;
        double maxY = 0;

        foreach (var word in line.Words)
        {
            global::Windows.Foundation.Rect box = word.BoundingRect;
            minX = Math.Min(minX, box.Left);
            minY = Math.Min(minY, box.Top);
            maxX = Math.Max(maxX, box.Right);
            maxY = Math.Max(maxY, box.Bottom);
        }

        if (minX == double.MaxValue)
        {
            return Rectangle.Empty;
        }

        return Rectangle.FromLTRB(
            (int)(minX / scale),
            (int)(minY / scale),
            (int)Math.Ceiling(maxX / scale),
            (int)Math.Ceiling(maxY / scale));
    }
}
