/*
 * A student group that may be tied to a course, module and instructor, and always has a creator. A
 * null MaxMembers means no cap is stored. CurrentMemberCount is a stored value, separate from the
 * count of active membership rows.
 */
namespace Models;

public class StudentGroup
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public Guid? CourseId { get; set; }
    public Guid? ModuleId { get; set; }
    public Guid? InstructorId { get; set; }
    public Guid CreatedBy { get; set; }
    public int? MaxMembers { get; set; }
    public int CurrentMemberCount { get; set; }
    public bool RequireApproval { get; set; }
    public bool IsPublic { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
