using System.Drawing;
using weibianji.App.Memos;

namespace weibianji.App.Docking;

/// <summary>
/// 微信桌面版：左侧是导航栏与会话列表，右侧上方是会话标题，下方是输入框，中间是消息区。
/// 新旧版本的进程名分别是 WeChat 与 Weixin。
/// </summary>
public sealed class WeChatAdapter : IConversationAppAdapter
{
    private const int ChatLeft = 310;
    private const int TitleHeight = 60;
    private const int TitleButtonsWidth = 140;
    private const int InputHeight = 170;

    public AppScope Scope => AppScope.Default;

    public bool OwnsProcess(string processName)
    {
        return string.Equals(processName, "WeChat", StringComparison.OrdinalIgnoreCase)
            || string.Equals(processName, "Weixin", StringComparison.OrdinalIgnoreCase);
    }

    public Rectangle TitleRegion(Size windowSize, double scale)
    {
        // 右上角是置顶、最小化、关闭等按钮，不属于标题。
        int left = Scaled(ChatLeft, scale);
        return Clip(new Rectangle(left, 0, windowSize.Width - left - Scaled(TitleButtonsWidth, scale), Scaled(TitleHeight, scale)), windowSize);
    }

    public Rectangle MessageRegion(Size windowSize, double scale)
    {
        int left = Scaled(ChatLeft, scale);
        int top = Scaled(TitleHeight, scale);
        return Clip(new Rectangle(left, top, windowSize.Width - left, windowSize.Height - top - Scaled(InputHeight, scale)), windowSize);
    }

    /// <summary>上面的尺寸是 100% 缩放时的设备像素，微信的界面随窗口的 DPI 放大。</summary>
    private static int Scaled(int pixels, double scale) => (int)Math.Round(pixels * scale);

    /// <summary>窗口太小放不下这一块时返回空矩形。</summary>
    private static Rectangle Clip(Rectangle region, Size windowSize)
    {
        Rectangle clipped = Rectangle.Intersect(region, new Rectangle(Point.Empty, windowSize));
        return clipped.Width > 0 && clipped.Height > 0 ? clipped : Rectangle.Empty;
    }
}
