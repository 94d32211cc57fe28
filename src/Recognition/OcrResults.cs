using System.Drawing;

namespace weibianji.App.Recognition;

/// <summary>识别出的一行文字；<see cref="Box"/> 是它在原图中的位置。</summary>
public sealed record OcrLine(string Text, double Confidence, Rectangle Box);

/// <summary>标题识别结果：<see cref="Text"/> 是选作标题的一行，<see cref="Candidates"/> 是读到的全部行。</summary>
public sealed record OcrTitleResult(bool Ok, string Text, IReadOnlyList<string> Candidates, string Engine)
{
    public string? Error { get; init; }

    /// <summary>
    /// Failure has Ok false, empty Text and empty Candidates, so callers need no null checks. The
    /// reason is in Error.
    /// </summary>
    public static OcrTitleResult Failure(string engine, string error) => new(false, string.Empty, [], engine) { Error = error };
}

/// <summary>聊天区识别结果。</summary>
public sealed record OcrChatResult(bool Ok, IReadOnlyList<OcrLine> Lines, string Engine)
{
    public string? Error { get; init; }

    /// <summary>
    /// Lines is empty, and the reason is in Error.
    /// </summary>
    public static OcrChatResult Failure(string engine, string error) => new(false, [], engine) { Error = error };
}
