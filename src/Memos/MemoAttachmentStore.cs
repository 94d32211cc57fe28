using System.IO;

namespace weibianji.App.Memos;

/// <summary>图片附件：每张图片是附件目录中的一个独立文件，数据库只记文件名。</summary>
public sealed class MemoAttachmentStore(string directory)
{
    public MemoAttachment Save(byte[] bytes, string extension)
    {
        Directory.CreateDirectory(directory);
        string fileName = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{extension}";
        File.WriteAllBytes(Path.Combine(directory, fileName), bytes);
        return new MemoAttachment(fileName);
    }

    public void Delete(MemoAttachment attachment)
    {
        string path = Path.Combine(directory, attachment.FileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>文件已不存在时返回 null，界面据此提示而不是显示一张坏图。</summary>
    public string? ResolvePath(MemoAttachment attachment)
    {
        string path = Path.Combine(directory, attachment.FileName);
        return File.Exists(path) ? path : null;
    }

    public void DeleteAll()
    {
        if (Directory.Exists(directory))
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                File.Delete(file);
            }
        }
    }
}
