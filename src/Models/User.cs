namespace Talrevel.Models;

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";

    /// <summary>The AutoSuggestBox shows and fills in this text.</summary>
    public override string ToString() => Username;
}
