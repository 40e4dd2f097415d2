/*
 * Links a student to a course and records the progress percentage and completion.
 */
namespace Models;

public class Enrollment
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Guid CourseId { get; set; }
    public decimal ProgressPercent { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsActive { get; set; } = true;
}
