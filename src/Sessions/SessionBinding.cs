namespace weibianji.App.Sessions;

/// <summary>一个已绑定的会话：<see cref="Id"/> 同时是它的备忘范围键。</summary>
/// <param name="OcrAliases">OCR 读出的、与显示名不同的写法，识别时一并比对。</param>
/// <param name="TitleFingerprint">标题栏图像指纹；指纹一致时不必 OCR 即可认出会话。</param>
public sealed record SessionBinding(
    string Id,
    string DisplayName,
    IReadOnlyList<string> OcrAliases,
    string TitleFingerprint);
