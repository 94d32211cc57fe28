using System.Drawing;

namespace weibianji.App.Recognition;

/// <summary>一种 OCR 引擎：读会话标题栏，或读聊天区的各行文字。</summary>
public interface IOcrProbeService
{
    string Name { get; }

    /// <summary>
    /// Every line read is placed in Candidates, and the chosen one in Text.
    /// </summary>
    OcrTitleResult ProbeTitle(Bitmap titleBitmap);

    OcrChatResult ProbeChat(Bitmap chatBitmap);
}
