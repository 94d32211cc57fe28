using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using weibianji.App.Infrastructure;

namespace weibianji.App.Windows;

public static class WindowExtensions
{
    /// <summary>从自身起沿可视树（非可视元素如 Run 则沿逻辑树）向上找第一个 T。</summary>
    public static T? FindAncestor<T>(this DependencyObject start)
        where T : DependencyObject
    {
        DependencyObject? current = start;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>交给系统外壳打开网址或文件夹。</summary>
    /// <returns>null 表示已打开，否则是给用户看的原因。</returns>
    public static string? OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            WindowDiagnosticLogger.Instance.Warn($"打开 {url} 失败：{ex.Message}");
            return "无法打开：" + ex.Message;
        }
    }
}
