/*
 * Wraps two OCR probe services so that each call goes to the primary first and reaches the
 * fallback only when the primary's result is unusable. A title result counts as unusable when it
 * is not Ok or its text is blank, while a chat result counts as unusable only when it is not Ok.
 */
using System.Drawing;

namespace weibianji.App.Recognition;

/// <summary>
/// 先使用主识别引擎，若识别失败（标题为空文本时同样视为失败）则回退到备用引擎。
/// </summary>
public sealed class FallbackOcrProbeService : IOcrProbeService
{
    private readonly IOcrProbeService _primary;
    private readonly IOcrProbeService _fallback;

    public FallbackOcrProbeService(IOcrProbeService primary, IOcrProbeService fallback)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    public string Name => $"{_primary.Name}→{_fallback.Name}";

    public OcrTitleResult ProbeTitle(Bitmap titleBitmap)
    {
        OcrTitleResult primaryResult = _primary.ProbeTitle(titleBitmap);
        if (primaryResult.Ok && !string.IsNullOrWhiteSpace(primaryResult.Text))
        {
            return primaryResult;
        }

        OcrTitleResult fallbackResult = _fallback.ProbeTitle(titleBitmap);
        // A fallback Ok result wins even if its text is blank. Otherwise an Ok primary result with
        // blank text beats a fallback failure, and when both fail the fallback's error is
        // returned.
        return fallbackResult.Ok ? fallbackResult : primaryResult.Ok ? primaryResult : fallbackResult;
    }

    public OcrChatResult ProbeChat(Bitmap chatBitmap)
    {
        OcrChatResult primaryResult = _primary.ProbeChat(chatBitmap);
        if (primaryResult.Ok)
        {
            return primaryResult;
        }

        OcrChatResult fallbackResult = _fallback.ProbeChat(chatBitmap);
        return fallbackResult.Ok ? fallbackResult : primaryResult;
    }
}
