using System.Drawing;
using weibianji.App.Recognition;

namespace weibianji.App.Association;

/// <summary>
/// 读聊天区并只交出本会话里还没见过的行；聊天区每次截图都含大量旧消息，
/// 只有新出现的行才值得拿去和其他会话的备忘比对。
/// </summary>
public sealed class ChatMessageObserver(IOcrProbeService ocr)
{
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    /// <summary>识别失败时返回空列表，也不改变已见过的行。</summary>
    public IReadOnlyList<string> Observe(Bitmap messageArea)
    {
        OcrChatResult result = ocr.ProbeChat(messageArea);
        if (!result.Ok)
        {
            return [];
        }

        List<string> fresh = [];
        lock (_seen)
        {
            foreach (OcrLine line in result.Lines)
            {
                string text = OcrTextNormalizer.Normalize(line.Text);
                if (text.Length > 0 && _seen.Add(text))
                {
                    fresh.Add(text);
                }
            }
        }

        return fresh;
    }

    /// <summary>会话切换后，新会话里的每一行都要重新算作新行。</summary>
    public void Reset()
    {
        lock (_seen)
        {
            _seen.Clear();
        }
    }
}
