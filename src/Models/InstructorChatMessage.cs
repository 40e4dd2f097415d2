/*
 * One message in an instructor–student conversation about a course. SenderRole records which side
 * wrote it, and each side has its own read flag.
 */
namespace Models;

public class InstructorChatMessage
{
    public Guid Id { get; set; }
    public Guid InstructorUserId { get; set; }
    public Guid StudentId { get; set; }
    public Guid CourseId { get; set; }
    public string SenderRole { get; set; } = string.Empty;
    public string? Message { get; set; }
    public bool IsReadByInstructor { get; set; }
    public bool IsReadByStudent { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}
