using System.Drawing;
using weibianji.App.Memos;

namespace weibianji.App.Docking;

/// <summary>一个可附着的会话应用：认出它的进程，并给出它窗口里标题栏与消息区的位置。</summary>
public interface IConversationAppAdapter
{
    AppScope Scope { get; }

    bool OwnsProcess(string processName);

    /// <summary>会话标题所在区域，相对窗口左上角，单位为设备像素。</summary>
    Rectangle TitleRegion(Size windowSize);

    /// <summary>聊天消息区域，相对窗口左上角，单位为设备像素。</summary>
    Rectangle MessageRegion(Size windowSize);
}
