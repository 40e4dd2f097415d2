/*
 * A chat message a student posts in a course. IsActive starts as true.
 */
namespace Models;

public class CourseChat
{
    public Guid Id { get; set; }
    public Guid CourseId { get; set; }
    public Guid StudentId { get; set; }
    public string? Message { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}
