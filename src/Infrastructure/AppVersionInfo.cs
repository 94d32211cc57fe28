namespace weibianji.App.Infrastructure;

/// <summary>程序版本：取自程序集版本（项目文件中的 Version），供标题、托盘与自动更新比较。</summary>
public static class AppVersionInfo
{
    public static string Current { get; } = ReadCurrent();

    public static string DisplayVersion => "v" + Current;

    /// <summary>按点分数字逐段比较，缺的段当 0；返回值的符号同 <see cref="string.Compare(string, string)"/>。</summary>
    public static int Compare(string? left, string? right)
    {
        int[] a = Parse(left);
        int[] b = Parse(right);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int difference = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (difference != 0)
            {
                return Math.Sign(difference);
            }
        }

        return 0;
    }

    private static int[] Parse(string? version)
    {
        // "v1.2.3-beta" 这类写法只取每段开头的数字。
        return (version ?? string.Empty).Trim().TrimStart('v', 'V')
            .Split('.')
            .Select(part => int.TryParse(new string(part.TakeWhile(char.IsAsciiDigit).ToArray()), out int n) ? n : 0)
            .ToArray();
    }

    private static string ReadCurrent()
    {
        Version? version = typeof(AppVersionInfo).Assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }
}
