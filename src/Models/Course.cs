namespace Models;

public class Course
{
    public Guid Id { get; set; }
    public Guid ClientInformationId { get; set; }
    public Guid? InstructorId { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>The web app's path to this course.</summary>
    public string LinkUrl => $"/courses/{Id}";
}
