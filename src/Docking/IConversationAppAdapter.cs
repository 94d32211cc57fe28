using System.Drawing;
using weibianji.App.Memos;

namespace weibianji.App.Docking;

/// <summary>一个可附着的会话应用：认出它的进程，并给出它窗口里标题栏与消息区的位置。</summary>
public interface IConversationAppAdapter
{
    AppScope Scope { get; }

    bool OwnsProcess(string processName);

    /// <summary>会话标题所在区域，相对窗口左上角，单位为设备像素。</summary>
    /// <param name="scale">窗口的显示缩放（1 为 100%），应用的界面随它放大。</param>
    Rectangle TitleRegion(Size windowSize, double scale);

    /// <summary>聊天消息区域，相对窗口左上角，单位为设备像素。</summary>
    /// <param name="scale">窗口的显示缩放（1 为 100%），应用的界面随它放大。</param>
    Rectangle MessageRegion(Size windowSize, double scale);
}
