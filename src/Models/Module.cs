namespace Models;

public class Module
{
    public Guid Id { get; set; }
    public Guid CourseId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int SequenceOrder { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>The web app's path to this module.</summary>
    public string LinkUrl => $"/modules/{Id}";
}
