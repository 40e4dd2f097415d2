namespace Models;

public class StudyMaterial
{
    public Guid Id { get; set; }
    public Guid ModuleId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? MaterialType { get; set; }
    public int SequenceOrder { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>The web app's path to this study material.</summary>
    public string LinkUrl => $"/materials/{Id}";
}
