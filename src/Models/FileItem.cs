namespace Talrevel.Models;

/// <summary>A file or folder of the signed-in user, as the server lists it.</summary>
public class FileItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>1 for a folder, 0 for a file, as the server sends it.</summary>
    public int IsFolder { get; set; }
    public long Size { get; set; }
    public string UploadedAt { get; set; } = "";

    public bool IsFolderBool => IsFolder == 1;
    public string DisplaySize => IsFolderBool ? "" : FormatSize(Size);
    /// <summary>Segoe Fluent Icons: a folder or a page.</summary>
    public string IconGlyph => IsFolderBool ? "\uE8B7" : "\uE8A5";

    /// <summary>1,572,864 gives "1.5 MB"; the largest unit is TB.</summary>
    internal static string FormatSize(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < suffix.Length - 1)
        {
            value /= 1024;
            i++;
        }
        return $"{value:0.##} {suffix[i]}";
    }
}
