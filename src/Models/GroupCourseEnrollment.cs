/*
 * Links a student group to a course, with an enrolment time and an active flag.
 */
namespace Models;

public class GroupCourseEnrollment
{
    public Guid Id { get; set; }
    public Guid StudentGroupId { get; set; }
    public Guid CourseId { get; set; }
    public DateTime EnrolledAt { get; set; }
    public bool IsActive { get; set; } = true;
}
