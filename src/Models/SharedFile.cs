namespace Talrevel.Models;

/// <summary>A file another user shared with the signed-in user, waiting to be accepted.</summary>
public class SharedFile : FileItem
{
    public int ShareId { get; set; }
    public string SharedBy { get; set; } = "";
    public string SharedAt { get; set; } = "";
    public bool HasPassword { get; set; }
}
